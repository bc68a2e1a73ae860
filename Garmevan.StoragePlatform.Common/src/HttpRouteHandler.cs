using System;
using System.Collections.Concurrent;
using System.Linq;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.Extensions.DependencyInjection;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Maps a path prefix to the REST handler that serves it; the handler is resolved from the
    /// server's container when a request arrives.
    /// </summary>
    public class HttpRouteHandler : IHttpRouteHandler
    {
        private static readonly ConcurrentDictionary<string, Type> Routes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        private readonly IServiceProvider serviceProvider;

        public HttpRouteHandler(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public void Register<T>(string route) where T : IRestHandler
        {
            Routes[Normalize(route)] = typeof(T);
        }

        /// <summary>
        /// The handler of the longest registered route that the path starts with, or null.
        /// </summary>
        public IRestHandler GetService(string path)
        {
            string match = GetRoute(path);
            if (match == null)
            {
                return null;
            }

            Type handlerType = Routes[match];
            return (IRestHandler)(serviceProvider.GetService(handlerType) ?? ActivatorUtilities.CreateInstance(serviceProvider, handlerType));
        }

        /// <summary>
        /// The longest registered route that the path starts with, or null.
        /// </summary>
        public string GetRoute(string path)
        {
            string normalized = Normalize(path);
            return Routes.Keys
                .Where(route => normalized.Equals(route, StringComparison.OrdinalIgnoreCase)
                                || normalized.StartsWith(route + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(route => route.Length)
                .FirstOrDefault();
        }

        private static string Normalize(string path)
        {
            path = (path ?? string.Empty).Split('?')[0].TrimEnd('/');
            return path.StartsWith("/") ? path : "/" + path;
        }
    }
}
