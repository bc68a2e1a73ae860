namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Cleans up the update files of the backup agents. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IAgentUpdateCleaner : IUpdateCleaner
    {
    }
}
