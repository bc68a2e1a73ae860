namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Backup accounts (the BackupAccount set).</summary>
    public partial interface IBackupAccountRepository : IDbRepository<BackupAccounts>
    {
    }
}
