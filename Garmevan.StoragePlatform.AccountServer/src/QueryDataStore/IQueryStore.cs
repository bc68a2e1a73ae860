using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServer.QueryDataStore
{
    /// <summary>The scan queries that the account server hands to the agents (Account Monitor and RUMM agents).</summary>
    public interface IQueryStore
    {
        /// <summary>The queries for the account, as a JSON array of {queryId, query}; the agent answers each with a ScanQueryResult.</summary>
        string GetScanQueries(string accountGuid, UserAgentInfo userAgentInfo);
    }
}
