using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Retention;
using Garmevan.StoragePlatform.StorageServer.Retention.Digesters;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>
    /// The roll-up of a Generation 3 account with retention enabled: the retention engine marks the
    /// backups the account's retention policy keeps, and the others are removed. Only Generation 3
    /// accounts have retention policies.
    /// </summary>
    public class RollUp2 : RollUpBase
    {
        public RollUp2(FileStream taskFile) : base(taskFile)
        {
        }

        public RollUp2(string accountGuid) : base(accountGuid)
        {
        }

        public Task<bool> CheckIfRollUpIsRequired(bool logDetails) => Task.Run(() => IsRollUpRequired(logDetails));

        protected override List<BackupInfo> SelectBackupsToRemove(List<BackupInfo> backups)
        {
            RetentionCriteria criteria = AccountSettings.RetentionCriteria;
            new RetentionEngine(criteria, new StandardDigester(criteria)).Process(backups.Cast<IRestorePoint>().ToList()).Wait();
            return backups.Where(backup => !backup.Retain).ToList();
        }

        protected override IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup) => IntegrityCheck.ReadFileEntries(backup, dataKey);
    }
}
