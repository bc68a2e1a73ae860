namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Applies to an account what its client or storage server reports of it.</summary>
    public interface IAccountEventHelper
    {
        /// <summary>Enables or disables the account.</summary>
        void SetAccountEnabled(string accountGuid, bool enabled);

        /// <summary>Lets the account's client back up, or stops it.</summary>
        void SetBackupEnabled(string accountGuid, bool enabled);
            /// <summary>Keeps the backup analysis that the account's client reports.</summary>
        void UpdateBackupAnalysis(Garmevan.StoragePlatform.Common.Events.BackupAnalysisEventArgs eventArgs);

        /// <summary>Keeps the scan analysis that the account's client reports.</summary>
        void SaveScanAnalysis(Garmevan.StoragePlatform.Common.Events.ScanAnalysisEventArgs eventArgs);

        /// <summary>Keeps the restore that the account's client reports (RestoreTrace and its analysis).</summary>
        void RestoreCompleted(Garmevan.StoragePlatform.Common.Events.RestoreEventArgs eventArgs);
    }
}
