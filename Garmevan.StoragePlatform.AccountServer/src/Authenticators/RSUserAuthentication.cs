using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates the requests of the report server (/report/...): the console users, as ASUserAuthentication does.
    /// </summary>
    public class RSUserAuthentication : ASUserAuthentication
    {
        /// <summary>Creates the authenticator over the database.</summary>
        public RSUserAuthentication(StoragePlatformEntities db) : base(db)
        {
        }
    }
}
