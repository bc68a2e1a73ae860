using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Regions (the Region set).</summary>
    public partial interface IRegionRepository : IDbRepository<Regions>
    {
        /// <summary>All regions.</summary>
        IQueryable<Regions> GetRegions();
    }
}
