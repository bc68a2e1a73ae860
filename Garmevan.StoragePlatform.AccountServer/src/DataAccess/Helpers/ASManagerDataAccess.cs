using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the account server's manager.</summary>
    public class ASManagerDataAccess : IASManagerDataAccess
    {
    }
}
