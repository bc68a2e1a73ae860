/*
 * Registers how each supported service interface gets its client proxy by filling maps, keyed by
 * interface type name, with constructor delegates. Callers look up a name and call the delegate
 * with host, port and either credentials or a session. The base registration runs first, and the
 * entries below are then added on top of it.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.Common.StorageServerProtocol.Sys.Server;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts.Data;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Garmevan.StoragePlatform.Common.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.client;
using Garmevan.StoragePlatform.Common.api.activity;
using Garmevan.StoragePlatform.Common.Api;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Extends SPProxyFactory's registration with the storage-server service proxies.
    /// </summary>
    public class SSProxyFactory : SPProxyFactory
    {
        /// <summary>
        /// Register each supported SOA endpoint to create it's proxy. In this way
        /// our classes know what to use for creating a SOA proxy.
        /// </summary>
        public static new void RegisterProxyFactory()
        {
            SPRegisterProxyFactory(); // Register that endpoints this class supports
            // Each key is the interface's short type name from typeof(...).Name, and each value
            // builds a proxy from host name, port, user name, password and the secure flag.
            ProxyFactory[typeof(IStorageServerService).Name] = 
                (hostName, port, username, password, secure) => new StorageServerServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(ISSAccountService).Name] =
                (hostName, port, username, password, secure) => new SSAccountServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(ISSDataService).Name] = 
                (hostName, port, username, password, secure) => new SSDataServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(ITSDataService).Name] = 
                (hostName, port, username, password, secure) => new TSDataServiceProxy(hostName, port, username, password, secure);
            ProxyFactory[typeof(ISSClientApiService).Name] =
                (hostName, port, username, password, secure) => new SSClientApiServiceProxy(hostName, port, username, password, secure);
            // Of these interfaces, only ISSClientApiService also gets a session-based constructor,
            // which takes a session object in place of the user name and password.
            ProxyFactory[typeof(IActivityApiService).Name] =
                (hostName, port, username, password, secure) => new SSActivityServiceProxy(hostName, port, username, password, secure);

            // Session proxy
            SessionProxyFactory[typeof(ISSClientApiService).Name] =
                (hostName, port, session, secure) => new SSClientApiServiceProxy(hostName, port, session, secure);
        }
    }
}
