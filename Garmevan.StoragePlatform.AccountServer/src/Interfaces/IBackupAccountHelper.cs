using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Reads backup accounts and keeps their settings on their storage servers in step.</summary>
    public interface IBackupAccountHelper
    {
        /// <summary>The account with its group and storage server; null when there is none.</summary>
        IBackupAccountInfo GetAccountInfo(string accountGuid);

        /// <summary>
        /// Sends the account's settings to its storage server. False (with <paramref name="ret"/> telling why) when the
        /// server could not take them.
        /// </summary>
        bool UpdateAccountSettingsOnSS(IBackupAccountInfo accountInfo, ref IBackupAccount account, ref SPResponseCode ret, byte[] userKey = null);

        /// <summary>Locks the account's data key with a new account key, and sends it to the storage server.</summary>
        SPResponseCode ChangeKey(BackupAccount account, byte[] userKey, byte[] oldKey, byte[] newKey);
            /// <summary>The message the account's client shows: the message of the account's group.</summary>
        System.Text.StringBuilder BuildClientMessage(DataAccess.BackupAccountInfoX accountInfo);
    }
}
