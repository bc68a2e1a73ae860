using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Performance figures of the account server.</summary>
    public class ASPerformanceHelper : IASPerformanceHelper
    {
    }
}
