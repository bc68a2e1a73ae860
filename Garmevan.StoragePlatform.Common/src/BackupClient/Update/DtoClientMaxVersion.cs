/*
 * JSON shape carrying one version string under the key "version"; opt-in mode maps only marked
 * properties.
 */
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    [JsonObject(MemberSerialization.OptIn)]
    public class dtoClientMaxVersion
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
