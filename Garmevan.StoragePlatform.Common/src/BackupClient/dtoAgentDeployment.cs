/*
 * Records one agent deployment: group, create key, account, date, an integer state and log text.
 * The property names are lower case, so a serializer that uses names as written emits lowercase
 * keys.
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
    public class dtoAgentDeployment
    {
        public string group { get; set; }

        public string createKey { get; set; }

        public string account { get; set; }

        public DateTime date { get; set; }

        public int state { get; set; }

        public string logMessages { get; set; }
    }
}
