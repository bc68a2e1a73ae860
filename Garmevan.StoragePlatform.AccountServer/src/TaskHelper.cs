using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Helps with the account server's tasks.</summary>
    public class TaskHelper : ITaskHelper
    {
    }
}
