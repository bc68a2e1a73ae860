using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// Serves a request that <see cref="SPRoutingDispatcher"/> routes to it and writes its response.
    /// </summary>
    public abstract class ClientHandler
    {
        public abstract Task SendAsync(SPHttpRequest request, SPHttpResponse response, CallContext callContext);
    }
}
