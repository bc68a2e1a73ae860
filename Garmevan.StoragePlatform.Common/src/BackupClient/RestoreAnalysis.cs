/*
 * Records the outcome of one restore: when it ran, its success classification and restore type,
 * duration, restored count and size, a throughput figure, a message and detail entries.
 * BytesPerSecond is stored as given and is not computed here from size and duration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public class RestoreAnalysis
    {
        public DateTime RestoreDate { get; set; }

        public AnalysisSuccess AnalysisType { get; set; }

        public Enums.RestoreType RestoreType { get; set; }

        public long Duration { get; set; }

        public long RestoredCount { get; set; }

        public long RestoredSize { get; set; }

        public long BytesPerSecond { get; set; }

        public string Message { get; set; }

        public IEnumerable<AnalysisInfo> AnalysisInfo { get; set; }
    }
}
