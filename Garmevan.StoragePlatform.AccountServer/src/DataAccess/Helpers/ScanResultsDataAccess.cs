using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>A row of the table ScanQuery: a query that the agents run, for one account or (AccountGuid null) for all.</summary>
    public class ScanQueryRow
    {
        public string Id { get; set; }

        public string Query { get; set; }
    }

    /// <summary>The scan queries of the table ScanQuery, read on the account server's database.</summary>
    public class ScanResultsDataAccess : IScanResultsDataAccess
    {
        /// <inheritdoc />
        public IList<ScanQueryRow> GetScanQueries(string accountGuid)
        {
            using (var db = new StoragePlatformEntities())
            {
                return db.Database.SqlQuery<ScanQueryRow>(
                    "SELECT Id, Query FROM ScanQuery WHERE Enabled = 1 AND (AccountGuid IS NULL OR AccountGuid = @p0) ORDER BY Id",
                    accountGuid).ToList();
            }
        }
    }
}
