/*
 * Turns an account's scan queries, read through the scan-results data access, into the JSON string
 * that GetScanQueries returns, one element per stored query.
 */
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.Common.Web;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServer.QueryDataStore
{
    /// <summary>The scan queries of the accounts, kept in the database.</summary>
    public class QueryStore : IQueryStore
    {
        private readonly IScanResultsDataAccess scanResultsDataAccess;

        public QueryStore(IScanResultsDataAccess scanResultsDataAccess)
        {
            this.scanResultsDataAccess = scanResultsDataAccess;
        }

        /// <inheritdoc />
        public string GetScanQueries(string accountGuid, UserAgentInfo userAgentInfo)
        {
            // Each row becomes an anonymous object, so the JSON property names are exactly queryId
            // and query, which is the shape the interface promises the agents.
            var queries = scanResultsDataAccess.GetScanQueries(accountGuid)
                .Select(q => new { queryId = q.Id, query = q.Query });
            // When the data access yields no rows, the result is an empty JSON array, "[]".
            return JsonConvert.SerializeObject(queries);
        }
    }
}
