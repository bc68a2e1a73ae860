/*
 * Collects the IPv4 addresses, as dotted strings, of every network interface that is up and of the
 * requested type; an empty array means nothing matched.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Renvinex.Utilities.Network
{
    public static class NetworkUtils
    {
        public static string[] GetAllLocalIPv4(NetworkInterfaceType interfaceType)
        {
            List<string> list = new List<string>();

            foreach (NetworkInterface current in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or of another type are skipped entirely; IPv6 unicast
                // addresses are filtered out below.
                if (current.NetworkInterfaceType == interfaceType && current.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in current.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            list.Add(unicastIPAddressInformation.Address.ToString());
                        }
                    }
                }
            }

            return list.ToArray();
        }
    }
}
