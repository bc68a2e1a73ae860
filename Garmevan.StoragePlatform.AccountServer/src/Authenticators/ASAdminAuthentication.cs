using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates the account server's admin user alone (its admin password, over a secure connection): the
    /// servers of the platform and mirror servers call with it.
    /// </summary>
    public class ASAdminAuthentication : SPUserAuthentication
    {
    }
}
