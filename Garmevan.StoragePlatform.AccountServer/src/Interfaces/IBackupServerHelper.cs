namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Helps with the servers in the table BackupServer. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IBackupServerHelper
    {
    }
}
