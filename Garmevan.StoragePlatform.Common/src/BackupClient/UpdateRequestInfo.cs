/*
 * Shapes the JSON body of an update request: a format version, the detected client setup, OS and
 * plugins, and settings whose values may be of any JSON type because they are typed object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [DataContract]
    public class UpdateRequestInfo
    {
        [DataMember(Name = "version")] public int Version { get; set; }

        [DataMember(Name = "detected")] public ClientDetectedInfo Detected { get; set; }

        [DataMember(Name = "os")] public ClientOSInfo OS { get; set; }

        [DataMember(Name = "plugins")] public List<ClientPluginInfo> Plugins { get; set; }

        [DataMember(Name = "settings")] public Dictionary<string, object> Settings { get; set; }
    }
}
