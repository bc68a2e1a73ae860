/*
 * Generation 3 roll-up that plugs into RollUpBase. It chooses which backups to remove by the
 * roll-up window and reads each backup's file entries through IntegrityCheck with the account's
 * data key.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>The roll-up of a Generation 3 account, by its roll-up window.</summary>
    public class RollUp : RollUpBase
    {
        public RollUp(FileStream taskFile) : base(taskFile)
        {
        }

        public RollUp(string accountGuid) : base(accountGuid)
        {
        }

        /// <summary>
        /// A public, synchronous wrapper around the base check.
        /// </summary>
        public bool CheckIfRollUpIsRequired(bool logDetails) => IsRollUpRequired(logDetails);

        protected override List<BackupInfo> SelectBackupsToRemove(List<BackupInfo> backups) => SelectByRollupWindow(backups);

        protected override IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup) => IntegrityCheck.ReadFileEntries(backup, dataKey);
    }
}
