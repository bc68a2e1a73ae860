namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The settings that the account server keeps for its servers (table BackupServerSetting). Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IServerSettingsHelper
    {
    }
}
