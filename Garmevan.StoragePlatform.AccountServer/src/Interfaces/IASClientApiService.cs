using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The backup client's API on the account server (api/client).</summary>
    public interface IASClientApiService : ICommonClientApiService
    {
        bool HasLicenceForPlugin(string accountGuid, int pluginNr);

        ClientResponse GetAccountInfo(CallContext callContext, string accountGuid, UserAgentInfo agentInfo);

        string GetProfileInfo(string accountGuid);

        string GetGroupMessage(string accountGuid);

        string GetBannerPage(string accountGuid);

        void Delete(string accountGuid);

        bool VerifyPassword(string accountGuid, string password);

        void ChangePassword(string accountGuid, string oldPassword, string newPassword);

        void ChangeKey(string accountGuid, string oldKey, string newKey);

        List<ClientUpdate> GetUpdates(CallContext callContext, string accountGuid);

        HttpSession GetSessionOnSS(CallContext callContext, string storageServer, TimeSpan sessionTtl, HttpSessionType sessionType);

        HttpSession GetTunnelSessionOnSS(CallContext callContext, string storageServer, TimeSpan sessionTtl);

        void CloseSessionOnSS(CallContext callContext, string storageServer, string sessionId);

        void UpdateAccountSettingsOnSS(string accountGuid);

        bool UpdateAccount(string accountGuid, Dictionary<string, string> settings);

        RestoreAnalysis GetRestoreAnalysis(string accountGuid, DateTime? restoreDate);

        int? ClientProtocolVersion(string accountGuid);

        string GetScanQueries(string accountGuid, UserAgentInfo userAgentInfo);

        void ProcessScanAnalysis(string accountGuid, ScanAnalysis analysis);

        void ProcessScanQueryResult(string accountGuid, ScanQueryResult scanResult);

        void SetRestoreAnalysis(string accountGuid, DateTime? restoreDate, RestoreAnalysis restoreAnalysis);

        Dictionary<string, string> ParseClientProfile(string xml);
            /// <summary>The account's backup analysis at the date (the last one for no date).</summary>
        BackupAnalysisGen3 GetBackupAnalysis(string accountGuid, DateTime? backupDate);

        /// <summary>Keeps the backup analysis that the account's client reports.</summary>
        void SetBackupAnalysis(string accountGuid, BackupAnalysisGen3 backupAnalysis);

        /// <summary>The servers the account's client may reach: its storage server and that server's mirrors.</summary>
        IList<ServerInfoResponse> GetServerInfo(string accountGuid, bool isSecure);

        /// <summary>When the account last used each of its features.</summary>
        IList<FeatureUsageResponse> GetFeatureUsage(string accountGuid);
    }
}
