using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Regions (the Region set).</summary>
    public partial class RegionRepository : DbRepository<Regions>, IRegionRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public RegionRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public IQueryable<Regions> GetRegions()
        {
            return Set;
        }
    }
}
