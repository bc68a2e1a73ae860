using Garmevan.StoragePlatform.Indexing;
using System;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IBackupsHelper
    {
        /// <summary>
        /// Gets information about the next backup that should be finalized in the specified account.
        /// When GetBackupInfoToFinalize returns null, all backups in this account (and on mirror servers that are mirroring this account) have been finalized, and the account can no longer be backed up to until that process completes.
        /// Every backup that is marked for finalization is secured on the server as soon as that job finishes writing data. That said, criteria like index verify is done before we mark a job for finalization.
        /// Finalizing a Backup Set just locks the backupset for writing again.
        /// </summary>
        BackupInfo GetBackupInfoToFinalize(String accountGuid);

        /// <summary>
        /// Evaluates whether any backup set need to be finalized for the specified account.
        /// If true; add account guid to queue for finalization.
        /// If false; nothing to do.
        /// </summary>
        /// <param name="accountGuid">The account to evaluate</param>
        bool CheckForBackupsToFinalize(string accountGuid);

        /// <summary>
        /// Evaluates whether any archive job need to be finalized for the specified account.
        /// If true; add account guid to queue for finalization.
        /// If false; nothing to do.
        /// </summary>
        /// <param name="accountGuid">The account to evaluate</param>
        bool CheckForArchivesToFinalize(string accountGuid);
    }
}
