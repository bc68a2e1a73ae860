using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>
    /// The outcome that a backup client reports for one of its jobs, with its detail lines.
    /// </summary>
    public class AnalysisBase
    {
        public AnalysisSuccess AnalysisType { get; set; }

        public string Message { get; set; }

        public IEnumerable<AnalysisInfo> AnalysisInfo { get; set; }
    }
}
