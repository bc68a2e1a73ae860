using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates the callers of the logs API (api/logs): the admin user and the console users, as
    /// <see cref="ASUserAuthentication"/> does (the storage server lets its admin user alone read its logs).
    /// </summary>
    public class ASLogsAuthentication : ASUserAuthentication
    {
        /// <summary>Creates the authenticator over the database.</summary>
        public ASLogsAuthentication(StoragePlatformEntities db)
            : base(db)
        {
        }
    }
}
