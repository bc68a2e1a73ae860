using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.BackupClient;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The body that the account server sends to a client asking for its updates: the updates it may download, each
    /// with the address it is downloaded from.
    /// </summary>
    [DataContract]
    public class SPHttpClientUpdateResponse : SPHttpClientResponse
    {
        public SPHttpClientUpdateResponse()
        {
        }

        public SPHttpClientUpdateResponse(IEnumerable<ClientUpdate> updates)
        {
            Updates = updates.ToList();
        }

        [DataMember(Name = "updates")]
        [JsonProperty("updates")]
        public List<ClientUpdate> Updates { get; set; }
    }
}
