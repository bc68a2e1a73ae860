/*
 * Fills the inherited ProxyFactory map so that each service interface's simple type name resolves
 * to a delegate. The delegate takes host, port, username, password and the secure flag and builds
 * the matching proxy. The base registrations run first, so these assignments are the last writes
 * for their keys.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Sys.Server;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.activity;
using Garmevan.StoragePlatform.Common.api.client;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.Common.StorageServerProtocol.Sys.Server;

namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    public class ASProxyFactory : SPProxyFactory
    {
        /// <summary>
        /// Hides rather than overrides the base method, so only calls made through ASProxyFactory
        /// reach this version.
        /// </summary>
        public static new void RegisterProxyFactory()
        {
            SPRegisterProxyFactory();

            // Keys use Type.Name without the namespace, so lookups must pass the bare interface
            // name.
            ProxyFactory[typeof(IAccountServerService).Name] = (hostName, port, username, password, secure) => new AccountServerServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(IStorageServerService).Name] = (hostName, port, username, password, secure) => new StorageServerServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(ISSAccountService).Name] = (hostName, port, username, password, secure) => new SSAccountServiceProxy(hostName, port, username, password, secure);

            // The client and activity APIs resolve to SS-prefixed proxies.
            ProxyFactory[typeof(ICommonClientApiService).Name] = (hostName, port, username, password, secure) => new SSCommonClientApiServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(IActivityApiService).Name] = (hostName, port, username, password, secure) => new SSActivityServiceProxy(hostName, port, username, password, secure);
        }
    }
}
