using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Client of the licence server's activation service (XML-RPC): activation, the account server's check-in, the
    /// location of its recovery data and the certificate revocation list.
    /// </summary>
    public class ASXmlRpcClient : SPXmlRpcClient
    {
        /// <summary>Creates the client of the activation service at the URL.</summary>
        public ASXmlRpcClient(string url, string username, string password)
            : base(url, username, password)
        {
        }

        /// <summary>Checks the activation key for the server (0: the master account server) and version; returns the activation data.</summary>
        [XmlRpcMethod("activation.CheckActivation")]
        public string CheckActivation(string activationKey, int serverId, string version)
        {
            return (string)Invoke(nameof(CheckActivation), activationKey, serverId, version);
        }

        /// <summary>Reports the account server's configuration and usage; returns its licence.</summary>
        [XmlRpcMethod("activation.CheckIn")]
        public XmlRpcStruct CheckIn(string activationKey, string serverGuid, string version, ASConfig config)
        {
            return (XmlRpcStruct)Invoke(nameof(CheckIn), activationKey, serverGuid, version, config);
        }

        /// <summary>The storage servers that hold the recovery data (database and settings) of the activation.</summary>
        [XmlRpcMethod("activation.GetBackupLocation")]
        public string[] GetBackupLocation(string activationKey)
        {
            return (string[])Invoke(nameof(GetBackupLocation), activationKey);
        }

        /// <summary>The certificate revocation list of the licence server's certificates.</summary>
        [XmlRpcMethod("activation.GetCrl")]
        public byte[] GetCrl(string activationKey)
        {
            return (byte[])Invoke(nameof(GetCrl), activationKey);
        }
    }
}
