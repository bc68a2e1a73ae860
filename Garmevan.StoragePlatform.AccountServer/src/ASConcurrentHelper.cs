using System;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Runs the account server's background work, each piece in a scope of its own.</summary>
    public class ASConcurrentHelper : SPConcurrentHelper, IASConcurrentHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Creates the helper over the container.</summary>
        public ASConcurrentHelper(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        /// <inheritdoc />
        protected override Logger Logger => logger;
    }
}
