/*
 * Registers an IRestHandler type under a route and returns the handler for a given path.
 */
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    public interface IHttpRouteHandler
    {
        void Register<T>(string route) where T : IRestHandler;
        IRestHandler GetService(string path);
    }
}
