/*
 * Describes the Java runtime a client reports. LegacyClientRequest fills it from a vminfo element,
 * keeping the raw version text alongside Version and OSVersion values parsed from it after any
 * dash suffix is cut off.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [Serializable]
    [DataContract]
    public class ClientJavaVM
    {
        [DataMember] public string Provider { get; set; }

        [DataMember] public string OS { get; set; }

        [DataMember] public string OSArchitecture { get; set; }

        [DataMember] public string UpdateArchitecture { get; set; }

        [DataMember] public Version OSVersion { get; set; }

        [DataMember] public Version Version { get; set; }

        [DataMember] public string VersionText { get; set; }
    }
}
