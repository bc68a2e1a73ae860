using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A restore of a Salesforce environment from a backup account (api/salesforce/Restores).</summary>
    public class dtoSalesforceEnvironmentRestoreCreate
    {
        public Guid BackupAccountGuid { get; set; }
        public DateTime RestoreDate { get; set; }
        public DateTime BackupDate { get; set; }
        public int Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>Seconds the restore took.</summary>
        public long Duration { get; set; }
    }
}
