/*
 * Holds the outcome of a client backup: a success flag and three tables that map a name to an
 * integer, for warnings, exceptions and stats. LegacyClientRequest fills Warnings and Exceptions
 * from a backup-analysis element.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [Serializable]
    [DataContract]
    public class ClientBackupAnalysis
    {
        [DataMember]
        public bool BackupSucceeded { get; set; }

        [DataMember]
        public Dictionary<string, int> Warnings { get; set; }

        [DataMember]
        public Dictionary<string, int> Exceptions { get; set; }

        [DataMember]
        public Dictionary<string, int> Stats { get; set; }

        /// <summary>
        /// Creates empty tables so parsers can call Add at once; a data contract deserializer that
        /// skips constructors would leave an absent table null.
        /// </summary>
        public ClientBackupAnalysis()
        {
            Warnings = new Dictionary<string, int>();
            Exceptions = new Dictionary<string, int>();
            Stats = new Dictionary<string, int>();
        }
    }
}
