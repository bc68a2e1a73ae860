namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The event tasks that run in the process. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IActiveEventTasks
    {
    }
}
