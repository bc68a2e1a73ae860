using System.IO;
using Garmevan.StoragePlatform.Common.Interface;
using NLog;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Answers a connection of the binary backup protocol on a server that serves none of its
    /// requests (the account server): the connection is logged and closed.
    /// </summary>
    public class BinaryRequestHelper : IBinaryRequestHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Process(byte protocolVersion, CallContext callContext, Stream dataStream)
        {
            if (protocolVersion == 0)
            {
                // The connection was only opened to test it.
                return;
            }

            if (protocolVersion < Globals.MinProtocolVersion || protocolVersion > Globals.MaxProtocolVersion)
            {
                Logger.Warn("Binary protocol version {0} from {1} is not supported (versions {2} to {3})",
                    protocolVersion, callContext.RemoteAddress, Globals.MinProtocolVersion, Globals.MaxProtocolVersion);
                return;
            }

            Logger.Warn("Binary protocol request (version {0}) from {1} is not served by this server; backup clients connect to a storage server",
                protocolVersion, callContext.RemoteAddress);
        }
    }
}
