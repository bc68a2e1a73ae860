/*
 * Looks up the client class registered for the requested interface and builds it by reflection,
 * passing the address, an optional port, the credentials and the secure flag to its constructor.
 * The shared Instance serves callers, and its registry never changes after construction. The
 * string-address overload splits off a trailing numeric port and delegates to the port overload.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.api.Agent;
using Garmevan.StoragePlatform.Common.api.Task;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Creates the REST clients (<see cref="BaseWebService"/>) of another server's API by their
    /// interface.
    /// </summary>
    public class SPServiceApiFactory : ISPServiceApiFactory
    {
        public static readonly SPServiceApiFactory Instance = new SPServiceApiFactory();

        /// <summary>
        /// Each value class needs a constructor accepting (string, int?, string, string, bool),
        /// else CreateInstance throws.
        /// </summary>
        private readonly Dictionary<Type, Type> services = new Dictionary<Type, Type>
        {
            { typeof(IQueueService), typeof(QueueService) },
            { typeof(ISSQueueService), typeof(SSQueueService) },
            { typeof(IArtifactService), typeof(ArtifactService) },
        };

        public T GetService<T>(string serverAddress, int remotePort, string user, string pass, bool secure = true) where T : class
        {
            if (!services.TryGetValue(typeof(T), out Type serviceType))
            {
                throw new NotSupportedException("No service API is registered for " + typeof(T).Name);
            }

            // Boxing the port as int? lets the same constructor serve this overload and the
            // null-port one.
            return (T)Activator.CreateInstance(serviceType, serverAddress, (int?)remotePort, user, pass, secure);
        }

        /// <summary>The address is "host:port"; without a port the scheme's default is used.</summary>
        public T GetService<T>(string serverAddress, string user, string pass, bool secure = true) where T : class
        {
            // For "srv:8443", colon is 3 and the port is 8443; "srv" (colon -1) or "srv:abc"
            // (parse fails) falls through with the whole string and no port.
            int colon = serverAddress.LastIndexOf(':');
            if (colon > 0 && int.TryParse(serverAddress.Substring(colon + 1), out int port))
            {
                return GetService<T>(serverAddress.Substring(0, colon), port, user, pass, secure);
            }

            if (!services.TryGetValue(typeof(T), out Type serviceType))
            {
                throw new NotSupportedException("No service API is registered for " + typeof(T).Name);
            }

            return (T)Activator.CreateInstance(serviceType, serverAddress, null, user, pass, secure);
        }
    }
}
