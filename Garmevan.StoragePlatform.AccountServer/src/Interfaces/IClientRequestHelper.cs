using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Carries out the requests of backup clients and installers that create accounts.</summary>
    public interface IClientRequestHelper
    {
        /// <summary>
        /// Creates the account that the request names in its group, and sets the request's AccountGuid. Returns the
        /// account (null on failure), the response code and, for a refused group key, the message.
        /// </summary>
        (IBackupAccount account, SPResponseCode code, string message) CreateAccount(ClientRequest request);

        /// <summary>Sends the settings of an account created for the request to its storage server, with the request's account key.</summary>
        void UpdateAccountSettingsOnSS(ClientRequest request, IBackupAccountInfo accountInfo, ref IBackupAccount account);
    }
}
