/*
 * JSON shape for client update metadata, matching the ClientUpdates.Item fields except the file
 * and legacy Java dependency, with the version kept as a string.
 */
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    [JsonObject(MemberSerialization.OptIn)]
    public class dtoClientUpdates
    {
        [JsonProperty(PropertyName = "OperatingSystem")]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// Without a string enum converter, Newtonsoft writes this enum as its number.
        /// </summary>
        [JsonProperty(PropertyName = "Edition")]
        public ClientType Edition { get; set; }

        [JsonProperty(PropertyName = "ProtocolVersion")]
        public int ProtocolVersion { get; set; }

        [JsonProperty(PropertyName = "JreCompatibility")]
        public string JreCompatibility { get; set; }

        [JsonProperty(PropertyName = "BrandCompatibility")]
        public int BrandCompatibility { get; set; }

        [JsonProperty(PropertyName = "Version")]
        public string Version { get; set; }

    }
}
