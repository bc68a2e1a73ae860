using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Helps with the servers in the table BackupServer.</summary>
    public class BackupServerHelper : IBackupServerHelper
    {
    }
}
