namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Helps with the account server's tasks. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface ITaskHelper
    {
    }
}
