namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Updates the console. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IConsoleUpdater
    {
    }
}
