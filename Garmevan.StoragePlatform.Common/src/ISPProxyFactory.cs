/*
 * Builds typed proxies to a server. One overload takes an explicit port and the other none; both
 * default to secure connections.
 */
namespace Garmevan.StoragePlatform.Common
{
    public interface ISPProxyFactory
    {
        T GetProxy<T>(string serverAddress, int remotePort, string user, string pass, bool secure = true) where T : class;
        T GetProxy<T>(string serverAddress, string user, string pass, bool secure = true) where T : class;
    }
}
