using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Starts and stops the account server and drives its timers.</summary>
    public interface IASManager : ISPServerManager
    {
        /// <summary>The names of the regions of the storage servers.</summary>
        IEnumerable<string> GetRegions();

        /// <summary>The backup accounts by the address their client last connected from (one account per
        /// address).</summary>
        Dictionary<string, string> GetAccountsLastIp();
    }
}
