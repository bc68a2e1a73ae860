using System;
using Garmevan.StoragePlatform.Common;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Runs the storage server's background work, each action in a DI scope of its own.</summary>
    public class SSConcurrentHelper : SPConcurrentHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SSConcurrentHelper(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        protected override Logger Logger => logger;
    }
}
