using Garmevan.StoragePlatform.Common;
using CookComputing.XmlRpc;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Generates a RPC service class for calling into a remote Storage Server.
    /// Executes in the context of a client.
    /// </summary>
    public class ClientXmlRpcClient : SPXmlRpcClient
    {
        /// <summary>
        /// Initialises a Client XmlRpc Client provided with the given hostname,
        /// credentials and port number 
        /// </summary>
        /// <param name="hostName">Remote Storage Server Host</param>
        /// <param name="port">Port to be public on Client side, to allow for redirecting</param>
        /// <param name="username">Login username of the target Storage Server</param>
        /// <param name="password">Password for the given username</param>
        public ClientXmlRpcClient(string hostName, int port, string username, string password)
            : base(string.Format("https://{0}:{1}/RPC2", hostName, port.ToInvariantString()), username, password)
        {
        }

        /// <summary>
        /// Retrieves the Client Account Settings
        /// </summary>
        /// <returns><c>XmlRpcStruct</c> representing a client's account settings</returns>
        [XmlRpcMethod("service.getAccountSettings")]
        public XmlRpcStruct GetAccountSettings()
        {
            // The proxy method name passed to Invoke is GetAccountSettings, while the attribute
            // maps it to the remote method service.getAccountSettings.
            return (XmlRpcStruct)Invoke("GetAccountSettings");
        }
    }
}
