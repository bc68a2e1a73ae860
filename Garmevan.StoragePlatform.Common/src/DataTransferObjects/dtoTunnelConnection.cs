using System;

namespace Garmevan.StoragePlatform.Common.DataTransferObjects
{
    /// <summary>A client's tunnel connection to this server, as the system API lists it.</summary>
    public class dtoTunnelConnection
    {
        public string Server { get; set; }
        public string AccountGuid { get; set; }
        public string Brand { get; set; }
        public string AccountName { get; set; }
        public string ClientIp { get; set; }
        public string ClientVersion { get; set; }
        public string ClientOS { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
