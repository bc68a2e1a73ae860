/*
 * Exposes account-server system operations as a web API: server and licence queries, update
 * triggers, report reloads, cache clearing, client update and max-version management, backup
 * server setting storage, and search session creation. Most methods forward to injected managers
 * and helpers that the constructor stores once in read-only properties. The most involved path is
 * GetSearchSessionOnSS. It climbs the account's group ancestry to find certificates and validates
 * them. It then picks the mirror or primary storage server, opens an admin proxy there, and
 * returns a session that only the search certificate's holder can read. Group arguments may be
 * numeric ids or names, which the legacy mapper resolves.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.ReportServer;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using static Renvinex.Utilities.Reflection;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Renvinex.Utilities.Cryptography;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public class ASSystemApiService : SPSystemApiService, IASSystemApiService {
        /// <summary>
        /// The base class wants an ISPServerManager, so the lazy account-server manager is wrapped
        /// in a new Lazy that reads asManager.Value. The manager is therefore still created only on
        /// first use and not during construction.
        /// </summary>
        public ASSystemApiService(Lazy<IASManager> asManager, IDBManager dbManager, IASTaskManager asTaskManager, IGroupManager groupManager, ILegacyMapper legacyMapper, IReportManager reportManager, ILicenceManager licenceManager, IUpdateChecker updateChecker, IASUpdateHelper updateHelper, IClientUpdateHelper clientUpdateHelper, ISPSettingsHelper settingsHelper, ISPUpdateHelper spUpdateHelper, ISPTelemetryHelper telemetryHelper, IASServersHelper serversHelper, Lazy<IDotNetVersionsHelper> dotNetVersionsHelper, IASServerSyncHelper serverSyncHelper) : base(new Lazy<ISPServerManager>(() => asManager.Value), settingsHelper, spUpdateHelper, telemetryHelper, dotNetVersionsHelper) {
            DBManager = dbManager;
            ASTaskManager = asTaskManager;
            GroupManager = groupManager;
            LegacyMapper = legacyMapper;
            ReportManager = reportManager;
            LicenceManager = licenceManager;
            ASUpdateHelper = updateHelper;
            UpdateChecker = updateChecker;
            ClientUpdateHelper = clientUpdateHelper;
            ServersHelper = serversHelper;
            ServerSyncHelper = serverSyncHelper;
        }

        /// <summary>
        /// Static, so every instance of this service shares one logger.
        /// </summary>
        private   static readonly Logger _logger                   = LogManager.GetCurrentClassLogger();
        private IDBManager              DBManager           { get; }
        private IASTaskManager          ASTaskManager       { get; }
        private IGroupManager           GroupManager        { get; }
        private ILegacyMapper           LegacyMapper        { get; }
        private IReportManager          ReportManager       { get; }
        private ILicenceManager         LicenceManager      { get; }
        private IASUpdateHelper         ASUpdateHelper      { get; }
        private IASServerSyncHelper         ServerSyncHelper      { get; }
        private IUpdateChecker          UpdateChecker       { get; }
        private IClientUpdateHelper     ClientUpdateHelper  { get; }
        private IASServersHelper        ServersHelper       { get; }

        public int TestConnectionPool() {
            return DBManager.TestConnectionPool();
        }

        [WebHelp(Comment = "Get a detailed list of all server")]
        public List<ServerInfo> GetServerInfo(CallContext callContext) {
            var serverList = ServersHelper.GetServerInfo();
            // The IP is rewritten only when the caller's local address is known, and it becomes
            // the address the caller reached, without its port. First throws if no listed server
            // has this account server's guid.
            if (callContext?.LocalAddress != null) {
                var accountServer = serverList.Where(server => server.Guid == ASGlobals.Settings.ServerGuid).First();
                accountServer.Ip = callContext.LocalAddress.RemovePortNumber();
            }
            return serverList;
        }

        [WebHelp(Comment = "Get Storage Platform licence information")]
        public LicenceInfo GetLicenceInfo() {
            return LicenceManager.GetLicenceInfo();
        }

        [WebHelp(Comment = "Get Storage Platform licence information")]
        public ASConfig GetStats() {
            // Returns the account-server config from the licence manager, not the LicenceInfo that
            // GetLicenceInfo returns.
            return LicenceManager.GetASConfig();
        }

        [WebHelp(Comment = "Get AccountServer resource information")]
        public List<string> GetStorageServers() {
            return ServersHelper.GetStorageServers();
        }

        [WebHelp(Comment = "Get AccountServer resource information")]
        public string GetStorageServersBare() {
            // Produces one server per line. For ["a","b"] the result is "a\nb\n". Removing "\r"
            // strips the carriage return that AppendLine adds on platforms whose newline is
            // "\r\n". An empty list gives "".
            var serversList = ServersHelper.GetStorageServers();
            var pairedServers = new StringBuilder();
            foreach (var server in serversList) {
                pairedServers.AppendLine(server);
            }

            return pairedServers.ToString().Replace("\r", "");
        }

        [WebHelp(Comment = "Check for new updates on the UpdateServer")]
        public async Task<string> CheckForUpdates() {
            // Failures come back as the exception message, not as a thrown error, so a caller sees
            // either that message or the fixed success text. Success only means the check call
            // completed.
            try {
                await UpdateChecker.CheckForPlatformUpdateAsync();
            } catch (Exception update) {
                return update.Message;
            }

            return "Request sent to update";
        }

        public IEnumerable<dtoServerSetting> GetServerSettings() {
            // All stored settings are loaded, and the DTO projection is deferred until the caller
            // enumerates the result.
            return new BackupServerSettingCollection().Load()
                .Select(setting => new dtoServerSetting {
                    Id = setting.Id,
                    RegionId = setting.RegionId,
                    ServerTypeId = setting.ServerTypeId,
                    StoragePoolId = setting.StoragePoolId,
                    ServerId = setting.ServerId,
                    Name = setting.Name,
                    XML = setting.Xml
                });
        }

        [WebHelp(Comment = "Update the selected list of Storage Platform Servers to given version")]
        public string UpdateServer(string action, string version, string idOrIpPortOrGuid, string storagePool) {
            return ASUpdateHelper.UpdateServers(action, version, idOrIpPortOrGuid, storagePool);
        }

        public void UpdateReports() {
            ReportManager.ResetLastScan();
            ReportManager.LoadReports();
            ReportManager.LoadReportTemplates();
        }

        /// <summary>
        /// timeSpan defaults to TimeSpan.Zero and is passed unchanged to the storage server when
        /// the session is created.
        /// </summary>
        public HttpSession GetSearchSessionOnSS(string accountGuid, TimeSpan timeSpan = default(TimeSpan)) {
            var account = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);
            // IsNew means no account row matched the guid.
            if (account.IsNew) {
                throw new HttpException(404, "BackupAccount not found", 004);
            }

            // Get link to SS with RequiredBackupGroup
            string            searchCert       = null;
            string            sourceGroupCert  = null;
            // Starts at the account's own group and climbs through ParentId. After the loop it
            // holds the id of the group that supplied the search certificate.
            var               grpId            = account.BackupGroupId;
            // Each pass reads one non-deleted group. A missing or invalid group, or the root, ends the loop with
            // no search certificate, which gives the 404 below.
            while (searchCert == null) {
                using (var reader = new SubSonic.Select(
                    BackupGroup.Columns.ParentId,
                    BackupGroup.Columns.GroupType,
                    BackupGroup.Columns.Cert,
                    BackupGroup.Columns.SearchCert
                    ).From(BackupGroup.Schema)
                    .Where(BackupGroup.IdColumn).IsEqualTo(grpId)
                    .And(BackupGroup.DeletedColumn).IsEqualTo(false)
                    .ExecuteReader()) {
                    // Column 1 is GroupType and column 0 is ParentId, following the order of the
                    // Select list above.
                    if (!reader.Read()
                        || reader.GetInt32(1) == (int) GroupType.Invalid) {
                        break; //error
                    }

                    if (reader[BackupGroup.Columns.Cert] != DBNull.Value) {
                        // A group's Cert overwrites any value read lower in the chain. For
                        // example, if group 12 has Cert A and its parent 5 has Cert B and
                        // SearchCert S, the loop ends with sourceGroupCert B, searchCert S and
                        // grpId 5.
                        sourceGroupCert = (string) reader[BackupGroup.Columns.Cert];
                    }

                    if (reader[BackupGroup.Columns.SearchCert] != DBNull.Value) {
                        searchCert = (string) reader[BackupGroup.Columns.SearchCert];
                    }
                    else {
                        // A null ParentId marks the root. The loop stops there with searchCert
                        // still null.
                        if (reader.IsDBNull(0)) break;
                        grpId = reader.GetInt32(0); //not error
                    }
                }
            }

            //if the Search cert is not set, Search is disabled
            if (searchCert == null || sourceGroupCert == null) {
                // A search certificate without any group certificate on the walked chain also ends
                // here.
                throw new HttpException(404, "BackupGroup not configured for search", 004);
            }

            // Both certificates are stored as text and are converted to UTF-8 bytes before
            // parsing. cert is the group certificate and certMan is the search certificate.
            var cert    = new X509Certificate2(Conversion.ToUtf8(sourceGroupCert));
            var certMan = new X509Certificate2(Conversion.ToUtf8(searchCert));

            // grpId here is the group where the search certificate was found, which may sit above
            // the group that supplied cert.
            GroupManager.CheckGroupCertificate(grpId, cert);
            if (!Certificates.ValidateIssuer(certMan, cert)) {
                throw new HttpException(500, "The Search Certificate's issuer is not valid", 38);
            }
            // The mirror is used only when the global setting is on and the account has mirroring
            // enabled, has been mirrored at least once, and has both a mirror server and a mirror
            // port. Otherwise the primary storage server is used.
            var sessionServerAddress = ASGlobals.Settings.SearchFromMirror
                                 && account.MirroringEnabled
                                 && account.LastMirrorDate != null
                                       && !account.MirrorServer.IsNullOrEmpty()
                                       && account.MirrorServerPort != null
                                   ? account.MirrorServer
                                   : account.StorageServer;
            // Tests the same condition as the address, so the address and port always come from
            // the same server. The int cast only runs once the port has been checked as non-null.
            var sessionServerPort    = ASGlobals.Settings.SearchFromMirror
                                 && account.MirroringEnabled
                                 && account.LastMirrorDate != null
                                       && !account.MirrorServer.IsNullOrEmpty()
                                       && account.MirrorServerPort != null
                                   ? (int) account.MirrorServerPort
                                   : account.StorageServerPort;
            // Connects as admin with the password stored for this exact address and port. The
            // proxy is disposed once the session is built.
            using (var svcProxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>(
                sessionServerAddress,
                sessionServerPort, "admin", ASGlobals.GetAdminPassword(sessionServerAddress, sessionServerPort), true)) {
                // Requests a backup-search session scoped to this account.
                var sess = svcProxy.CreateSPSession(HttpSessionType.BKSearch, timeSpan, "account=" + accountGuid).GetDto();
                // Encrypts the session token with the search certificate's public key and
                // base64-encodes it, so only the holder of that certificate's private key can
                // recover it.
                sess.Session = Convert.ToBase64String(Certificates.EncryptWithPublicKey(certMan, sess.Session));
                sess.Location = "https://" + sessionServerAddress + ":" + sessionServerPort.ToInvariantString() + sess.Location;
                return sess;
            }
        }

        public void ClearCache(string cache) {
            switch (cache) {
                case "account":
                    LegacyMapper.ClearAccountCache();
                    break;
                case "group":
                    LegacyMapper.ClearGroupCache();
                    break;
                case "server":
                    LegacyMapper.ClearServerCache();
                    break;
                // Any other name, including null, clears the general cache and the server cache.
                // It does not call the account or group cache methods.
                default:
                    LegacyMapper.ClearCache();
                    LegacyMapper.ClearServerCache();
                    break;
            }
        }

        public IEnumerable<dtoClientUpdates> GetClientUpdates() {
            // Client updates are read from the update root directory. The DTO projection is
            // deferred until the result is enumerated.
            var updatesLoader = new UpdateRootDirectorySupplier();
            var updates = ClientUpdates.Load(updatesLoader);
            var dtoClientUpdates = updates.Items.Select((u) => new dtoClientUpdates {
                OperatingSystem = u.OperatingSystem,
                Version = u.Version.ToString(),
                BrandCompatibility = u.BrandCompatibility,
                Edition = u.Edition,
                JreCompatibility = u.JreCompatibility,
                ProtocolVersion = u.ProtocolVersion,
            });
            return dtoClientUpdates;
        }

        public void UpdateClientMaxVersion(Version version, string backupGroup) {
            int? backupGroupId = null;
            var  legacyMapper  = LegacyMapper;

            // A null or empty group means the platform-wide limit, shown as a null id. A numeric
            // string is used as an id without checking that it exists, and any other string is
            // looked up as a group name.
            if (!backupGroup.IsNullOrEmpty()) {
                if (int.TryParse(backupGroup, out var groupId)) {
                    backupGroupId = groupId;
                } else {
                    backupGroupId = legacyMapper.GetGroupId(backupGroup);
                }
                if (!backupGroupId.HasValue) {
                    throw new HttpException(404, "BackupGroup not found", 004);
                }
            }

            // When the helper reports false, nothing is logged and no deploy task is queued.
            if (!ClientUpdateHelper.SetClientMaxVersion(version, backupGroupId)) return;
            var groupName = backupGroupId.HasValue ? legacyMapper.GetGroupName(backupGroupId.Value) : "StoragePlatform";
            _logger.Info($"ClientMaxVersion was set for {groupName} to {version}");
            // GroupId is null for the platform-wide limit, so the queued task receives a null
            // value in that case.
            var parameters = new Dictionary<string, string>
            {
                ["GroupId"] = backupGroupId?.ToString()
            };
            ASTaskManager.QueueTask(AccountServerTasks.DeployClientMaxVersion, parameters);
        }

        public dtoClientMaxVersion GetClientMaxVersion(string backupGroup) {
            int? backupGroupId = null;
            // Resolves the group the same way as UpdateClientMaxVersion: empty means
            // platform-wide, a number is taken as an id, and an unknown name gives 404.
            if (!backupGroup.IsNullOrEmpty()) {
                if (int.TryParse(backupGroup, out var groupId)) {
                    backupGroupId = groupId;
                } else {
                    backupGroupId = LegacyMapper.GetGroupId(backupGroup);
                }
                if (!backupGroupId.HasValue) {
                    throw new HttpException(404, "BackupGroup not found", 004);
                }
            }
            return new dtoClientMaxVersion {
                Version = ClientUpdateHelper.GetClientMaxVersion(backupGroupId),
            };
        }

        public void AddServerSetting(dtoServerSetting dto)
        {
            // dto.Id is not copied, so this always saves a new record.
            new BackupServerSetting()
            {
                Name = dto.Name,
                ServerTypeId = dto.ServerTypeId,
                RegionId = dto.RegionId,
                StoragePoolId = dto.StoragePoolId,
                ServerId = dto.ServerId,
                Xml = dto.XML
            }.Save();
        }

        public void UpdateServerSettings(dtoServerSetting dto)
        {
            var setting = new BackupServerSetting(dto.Id);

            // An id with no stored record is ignored silently.
            if (setting.IsNew) return;

            // The server type is always overwritten. The fields below are each guarded by their
            // current stored value.
            setting.ServerTypeId = dto.ServerTypeId;
            if (!setting.RegionId.HasValue)
                setting.RegionId = dto.RegionId;
            if (!setting.StoragePoolId.HasValue)
                setting.StoragePoolId = dto.StoragePoolId;
            if (!setting.ServerId.HasValue)
                setting.ServerId = dto.ServerId;
            if (!setting.Name.IsNullOrEmpty())
                setting.Name = dto.Name;
            if (!setting.Xml.IsNullOrEmpty())
                setting.Xml = dto.XML;
            setting.Save();
        }

        /// <summary>
        /// Sends the stored server settings to the storage servers they apply to.
        /// </summary>
        public void SyncSettingsToServers()
        {
            ServerSyncHelper.SyncSettingsToServers();
        }

        public void DeleteServerSettings(dtoServerSetting dto)
        {
            // Deletes by Id alone. The other DTO fields are ignored.
            BackupServerSetting.Delete(dto.Id);
        }

        public SystemInfo GetInfo()
        {
            // Reports the fixed capability set of an account server.
            return new SystemInfo(Capabilities.AccountServerCapabilities);
        }
    }
}
