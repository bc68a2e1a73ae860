namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Cleans up the update files of the backup agents.</summary>
    public class AgentUpdateCleaner : IAgentUpdateCleaner
    {
    }
}
