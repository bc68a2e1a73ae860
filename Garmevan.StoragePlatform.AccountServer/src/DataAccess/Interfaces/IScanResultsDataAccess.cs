using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces
{
    /// <summary>The scan queries that the agents run on their machines (table ScanQuery).</summary>
    public interface IScanResultsDataAccess
    {
        /// <summary>The enabled queries for the account: those kept for it and those kept for every account.</summary>
        IList<ScanQueryRow> GetScanQueries(string accountGuid);
    }
}
