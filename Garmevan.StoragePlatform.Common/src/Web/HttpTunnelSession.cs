using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A tunnel session with the client, brand and Java runtime that the backup client is to run.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HttpTunnelSession : HttpSession
    {
        [DataMember]
        public string ClientVersion { get; set; }

        [DataMember]
        public string JreUri { get; set; }

        [DataMember]
        public string ClientUri { get; set; }

        [DataMember]
        public string Brand { get; set; }

        [DataMember]
        public string BrandUri { get; set; }
    }
}
