namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Processes the updates of an updater. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IUpdateProcessor
    {
    }
}
