namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Backup accounts (the BackupAccount set).</summary>
    public partial class BackupAccountRepository : DbRepository<BackupAccounts>, IBackupAccountRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public BackupAccountRepository(StoragePlatformEntities context) : base(context)
        {
        }
    }
}
