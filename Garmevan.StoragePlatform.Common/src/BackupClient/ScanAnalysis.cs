/*
 * Adds a scan's date, duration and schema version to the fields inherited from AnalysisBase.
 */
using System;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public class ScanAnalysis : AnalysisBase
    {
        public DateTime ScanDate { get; set; }

        public long Duration { get; set; }

        public int SchemaVersion { get; set; }
    }
}
