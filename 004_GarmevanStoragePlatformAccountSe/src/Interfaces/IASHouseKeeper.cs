using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's timed work.</summary>
    public interface IASHouseKeeper : ISPHouseKeeper
    {
    }
}
