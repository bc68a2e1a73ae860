using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A session as the servers' APIs hand it out (<see cref="SPHttpSession.GetDto"/>); the
    /// session id and key are left out where the caller may not see them.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(HttpTunnelSession))]
    public class HttpSession
    {
        [DataMember]
        public string Session { get; set; }

        [DataMember]
        public string SessionKey { get; set; }

        [DataMember]
        public HttpSessionType SessionType { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public Guid UserGuid { get; set; }

        [DataMember]
        public TimeSpan TTL { get; set; }

        [DataMember]
        public DateTime Expire { get; set; }

        [DataMember]
        public double SecondsUntilExpire { get; set; }

        [DataMember]
        public long? SpeedLimit { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string QueryString { get; set; }

        [DataMember]
        public Dictionary<string, string> Properties { get; set; }

        [DataMember]
        public List<string> AuthorisedAccounts { get; set; }
    }
}
