/*
 * Carries the client's operating system name, architecture and version as plain strings under the
 * JSON names name, arch and version.
 */
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [DataContract]
    public class ClientOSInfo
    {
        [DataMember(Name = "name")] public string Name { get; set; } = null;

        [DataMember(Name = "arch")] public string Arch { get; set; } = null;

        [DataMember(Name = "version")] public string Version { get; set; } = null;
    }
}
