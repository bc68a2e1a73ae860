using System;
using System.Globalization;

namespace Garmevan.StoragePlatform.AccountServer.Params
{
    /// <summary>A server named by its address "ip:port" (the port may be left out: then the account server's public port).</summary>
    public class ServerParam
    {
        public ServerParam(string ipPort)
        {
            if (string.IsNullOrEmpty(ipPort))
            {
                throw new ArgumentException("A server address is needed", nameof(ipPort));
            }

            var separator = ipPort.LastIndexOf(':');
            Ip = separator < 0 ? ipPort : ipPort.Substring(0, separator);
            Port = separator < 0 ? ASGlobals.Settings.PublicPort : int.Parse(ipPort.Substring(separator + 1), CultureInfo.InvariantCulture);
        }

        /// <summary>Address of the server.</summary>
        public string Ip { get; }

        /// <summary>Port of the server.</summary>
        public int Port { get; }

        /// <summary>The server's address as "ip:port".</summary>
        public string IpPort => Ip + ":" + Port.ToString(CultureInfo.InvariantCulture);
    }
}
