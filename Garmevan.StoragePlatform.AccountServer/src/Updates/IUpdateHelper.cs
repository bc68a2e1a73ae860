namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Helps an updater with its files. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IUpdateHelper
    {
    }
}
