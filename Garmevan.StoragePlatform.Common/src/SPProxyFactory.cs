/*
 * Creates typed clients for remote server services. Proxy constructors are kept in static
 * dictionaries keyed by the simple name of the requested interface. SPRegisterProxyFactory fills
 * the credential-based table with two entries, and derived classes can add more. GetProxy and
 * GetSessionProxy parse a "host:port" address, look up the constructor for T and return the proxy
 * it builds.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.api.system;
using Garmevan.StoragePlatform.Common.Sys.Server;
using CookComputing.XmlRpc;
using NLog;
using Renvinex.Utilities.Strings;
using ISPSystemApiService = Garmevan.StoragePlatform.Common.Api.System.ISPSystemApiService;

namespace Garmevan.StoragePlatform.Common
{
  public class SPProxyFactory : ISPProxyFactory
  {
    public static ISPProxyFactory Instance { get; } = new SPProxyFactory();

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keys are Type.Name without namespace, so interfaces with the same simple name share one
    /// entry, and a later registration replaces an earlier one.
    /// </summary>
    protected static readonly Dictionary<string, Func<string, int, string, string, bool, object>> ProxyFactory = new Dictionary<string, Func<string, int, string, string, bool, object>>();
    protected static readonly Dictionary<string, Func<string, int, string, bool, object>> SessionProxyFactory = new Dictionary<string, Func<string, int, string, bool, object>>();


    /// <summary>
    /// Uses indexer assignment, so calling it again overwrites the entries instead of throwing.
    /// </summary>
    protected static void SPRegisterProxyFactory()
    {
      ProxyFactory[typeof(ICommonServerService).Name] = (hostName, port, username, password, secure) => new CommonServerServiceProxy(hostName, port, username, password, secure);
      ProxyFactory[typeof(ISPSystemApiService).Name] = (hostName, port, username, password, secure) => new SPSystemApiServiceProxy(hostName, port, username, password, secure);
    }

    public T GetProxy<T>(string serverAddress, int remotePort, string user, string pass, bool secure = true) where T : class
    {
      return GetProxyInternal<T>(serverAddress, remotePort, user, pass, secure);
    }

    /// <summary>
    /// Splits at the first colon: "srv:4285" gives host "srv" and port 4285, and "srv:abc" gives
    /// port 0. An empty address, or one without a colon, returns null.
    /// </summary>
    public T GetProxy<T>(string serverAddress, string user, string pass, bool secure = true) where T : class
    {
      if (Formatting.IsNullOrEmpty(serverAddress))
      {
        return default(T);
      }
      int index = serverAddress.IndexOf(':');
      if (index < 0)
      {
        return default(T);
      }
      string hostName = serverAddress.Remove(index);
      int port = Conversion.ToInt(serverAddress.Substring(index + 1), 0);
      return GetProxyInternal<T>(hostName, port, user, pass, secure);
    }

    /// <summary>
    /// An empty host returns null, but an unregistered type, or a constructor that returns null,
    /// throws ApplicationException.
    /// </summary>
    private static T GetProxyInternal<T>(string hostName, int port, string user, string pass, bool secure = true) where T : class
    {
      if (Formatting.IsNullOrEmpty(hostName))
      {
        return default(T);
      }
      Func<string, int, string, string, bool, object> func;
      if (ProxyFactory.TryGetValue(typeof(T).Name, out func))
      {
        var proxy = func(hostName, port, user, pass, secure);
        if (proxy != null)
        {
          return (T)proxy;
        }
      }
      throw new ApplicationException("Could not get a REST proxy for " + typeof(T).Name);
    }

    /// <summary>
    /// Parses the address the same way as GetProxy. The constructor comes from SessionProxyFactory
    /// and receives a session string instead of a user name and password.
    /// </summary>
    public static T GetSessionProxy<T>(string serverAddress, string session, bool secure = true) where T : class
    {
      if (Formatting.IsNullOrEmpty(serverAddress))
      {
        return default(T);
      }
      int index = serverAddress.IndexOf(':');
      if (index < 0)
      {
        return default(T);
      }
      string hostName = serverAddress.Remove(index);
      int port = Conversion.ToInt(serverAddress.Substring(index + 1), 0);
      Func<string, int, string, bool, object> func;
      if (SessionProxyFactory.TryGetValue(typeof(T).Name, out func))
      {
        var proxy = func(hostName, port, session, secure);
        if (proxy != null)
        {
          return (T)proxy;
        }
      }
      throw new ApplicationException("Could not get a REST proxy for " + typeof(T).Name);
    }
  }
}
