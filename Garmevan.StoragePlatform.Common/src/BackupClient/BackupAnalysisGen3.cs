using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// The outcome of a backup that a client reports (PUT client/backup): its date, duration in seconds and
    /// sizes, with the features (plugin numbers) it used.
    /// </summary>
    public class BackupAnalysisGen3 : AnalysisBase
    {
        public DateTime BackupDate { get; set; }

        public long BackupDuration { get; set; }

        public BackupType BackupType { get; set; }

        public long TransferSize { get; set; }

        public long SelectedSize { get; set; }

        public long SelectedCount { get; set; }

        public IEnumerable<int> Features { get; set; }
    }
}
