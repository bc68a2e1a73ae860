namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Updates the backup agents, through its own update processor.</summary>
    public class AgentUpdater : IAgentUpdater
    {
        private readonly IUpdateProcessor updateProcessor;

        public AgentUpdater(IUpdateProcessor updateProcessor)
        {
            this.updateProcessor = updateProcessor;
        }
    }
}
