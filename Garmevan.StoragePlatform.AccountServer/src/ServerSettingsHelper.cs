using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The settings that the account server keeps for its servers (table BackupServerSetting).</summary>
    public class ServerSettingsHelper : IServerSettingsHelper
    {
    }
}
