using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A backup of a Salesforce environment by a backup account (api/salesforce/Backups).</summary>
    public class dtoSalesforceEnvironmentBackupCreate
    {
        public Guid BackupAccountGuid { get; set; }
        public DateTime BackupDate { get; set; }
        public int SelectedObjectCount { get; set; }
        public int ProtectedObjectCount { get; set; }
        public int UserCount { get; set; }
        public int Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>Seconds the backup took.</summary>
        public long Duration { get; set; }
    }
}
