namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Updates the console, through its own update processor.</summary>
    public class ConsoleUpdater : IConsoleUpdater
    {
        private readonly IUpdateProcessor updateProcessor;

        public ConsoleUpdater(IUpdateProcessor updateProcessor)
        {
            this.updateProcessor = updateProcessor;
        }
    }
}
