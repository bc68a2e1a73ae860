/*
 * Holds a storage server's answer to a client, with the same account, limit, server list and
 * backup fields as ClientResponse. It adds Generation, LastBackupSessionID and a Properties table,
 * and has no GroupGuid, StorageServer or AllowOfflineAS. Limit and HardLimit are long, so values
 * beyond int range fit.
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
    public class ClientSSResponse
    {
        public string AccountGuid { get; set; }

        public string GroupName { get; set; }

        public string AccountName { get; set; }

        public int Generation { get; set; }

        public bool Registered { get; set; }

        public bool DisplayAdvert { get; set; }

        public bool Disabled { get; set; }

        public long Limit { get; set; }

        public long HardLimit { get; set; }

        public string[] MirrorServers { get; set; }

        public DateTime? LastBackup { get; set; }

        public string LastBackupSessionID { get; set; }

        public bool BackupEnabled { get; set; }

        public long SmallFileThreshold { get; set; }

        public string SettingKey { get; set; }

        public int[] Features { get; set; }

        public Dictionary<string, string> Profile { get; set; }

        /// <summary>
        /// Kept separate from Profile; both map string keys to string values, and this class
        /// creates neither, so either may be null.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        public string[] SlaveAccountServers { get; set; }

        public JObject ApplicationInsights { get; set; }

        public bool SupportsDataErasures { get; set; }

        public string PublicAccessURL { get; set; }
    }
}
