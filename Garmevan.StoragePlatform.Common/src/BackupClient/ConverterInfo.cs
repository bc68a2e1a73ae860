/*
 * Describes, as a JSON data contract, which client types a converter supports: a format version
 * and, for each client type, a minimum version string and a set of capability names.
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
    [DataContract]
    public class ConverterInfo
    {
        [DataMember(Name = "version")] public int Version { get; set; }

        [DataMember(Name = "clients")] public List<ClientTypeInfo> Clients { get; set; }

        [DataContract]
        public class ClientTypeInfo
        {
            [DataMember(Name = "type")] public string Type { get; set; } = null;

            [DataMember(Name = "minimumVersion")]
            public string MinimumVersion { get; set; } = null;

            /// <summary>
            /// A set, so repeated capability names collapse to one; it starts empty only when the
            /// object is built with new.
            /// </summary>
            [DataMember(Name = "capabilities")]
            public HashSet<string> Capabilities { get; set; } = new HashSet<string>();
        }
    }
}
