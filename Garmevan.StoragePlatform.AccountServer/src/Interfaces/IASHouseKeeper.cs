using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's timed work.</summary>
    public interface IASHouseKeeper : ISPHouseKeeper
    {
        /// <summary>Fetches the certificate revocation list from the licence server into the settings folder.</summary>
        void DownloadCrlFromLS();
    }
}
