namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Updates the platform, through its own update processor.</summary>
    public class PlatformUpdater : IPlatformUpdater
    {
        private readonly IUpdateProcessor updateProcessor;

        public PlatformUpdater(IUpdateProcessor updateProcessor)
        {
            this.updateProcessor = updateProcessor;
        }
    }
}
