namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Updates the settings of the backup accounts. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IAccountSettingsUpdateHelper
    {
    }
}
