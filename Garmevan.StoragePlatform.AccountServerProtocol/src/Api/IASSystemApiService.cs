/*
 * Extends ISPSystemApiService with server-wide operations: connection pool and server info
 * queries, licence and stats retrieval, and storage server listing. It also covers update checks
 * and server update actions, settings sync plus add, update, delete and get on dtoServerSetting,
 * report and cache maintenance, client updates and max versions per backup group, and search
 * sessions for an account. CheckForUpdates is the only asynchronous member, and GetServerInfo is
 * the only one taking a CallContext.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public interface IASSystemApiService : ISPSystemApiService
    {
        Int32 TestConnectionPool();

        List<ServerInfo> GetServerInfo(CallContext callContext);

        LicenceInfo GetLicenceInfo();

        ASConfig GetStats();

        List<String> GetStorageServers();

        String GetStorageServersBare();

        Task<String> CheckForUpdates();

        void SyncSettingsToServers();

        IEnumerable<dtoServerSetting> GetServerSettings();

        String UpdateServer(String action, string version, string idOrIpPortOrGuid, string storagePool);

        void UpdateReports();

        HttpSession GetSearchSessionOnSS(String account, TimeSpan timeSpan);

        void ClearCache(string cache);

        IEnumerable<dtoClientUpdates> GetClientUpdates();

        void UpdateClientMaxVersion(Version clientmaxversion, String backupGroup);

        dtoClientMaxVersion GetClientMaxVersion(String backupGroup);

        void AddServerSetting(dtoServerSetting dto);

        void UpdateServerSettings(dtoServerSetting dto);

        void DeleteServerSettings(dtoServerSetting dto);

        SystemInfo GetInfo();
    }
}
