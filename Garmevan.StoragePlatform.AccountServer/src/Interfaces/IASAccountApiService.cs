using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account API (api/account): account details for a client, account creation, deployment logs.</summary>
    public interface IASAccountApiService
    {
        /// <summary>The client response of the account of the group, checked with its key or password.</summary>
        ClientResponse GetAccountInfo(string group, string account, string key, string password, CallContext callContext);

        /// <summary>Creates the account that the request describes.</summary>
        ClientResponse CreateAccount(IBaseClientRequest baseRequest, CallContext callContext);

        /// <summary>Saves the logs of an agent deployment.</summary>
        void SaveDeploymentLogs(dtoAgentDeployment agentDeployment, CallContext callContext);
    }
}
