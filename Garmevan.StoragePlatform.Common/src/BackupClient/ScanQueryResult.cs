/*
 * Holds one scan query's outcome: its date, query id, result type, duration and the result as a
 * string. The JsonProperty names fix the Newtonsoft.Json keys in camelCase, whatever the C#
 * property names are.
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
    public class ScanQueryResult
    {
        [JsonProperty(PropertyName = "scanDate")]
        public DateTime ScanDate { get; set; }

        [JsonProperty(PropertyName = "queryId")]
        public string QueryId { get; set; }

        [JsonProperty(PropertyName = "resultType")]
        public ScanQueryResultType ResultType { get; set; }

        [JsonProperty(PropertyName = "duration")]
        public long Duration { get; set; }

        [JsonProperty(PropertyName = "result")]
        public string Result { get; set; }
    }
}
