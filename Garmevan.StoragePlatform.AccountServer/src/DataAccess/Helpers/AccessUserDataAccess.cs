using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the console users (table AccessUsers).</summary>
    public class AccessUserDataAccess : IAccessUserDataAccess
    {
    }
}
