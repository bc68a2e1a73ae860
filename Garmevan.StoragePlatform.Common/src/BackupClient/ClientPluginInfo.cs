/*
 * Pairs a plugin id with its name, serialized under the JSON names id and name.
 */
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [DataContract]
    public class ClientPluginInfo
    {
        [DataMember(Name = "id")] public int Id { get; set; }

        [DataMember(Name = "name")] public string Name { get; set; } = null;
    }
}
