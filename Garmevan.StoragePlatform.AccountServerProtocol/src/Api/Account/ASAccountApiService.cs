/*
 * Authenticates backup clients against stored account records and builds the ClientResponse they
 * receive. It also creates new accounts from client requests and stores agent deployment logs.
 * GetAccountInfo and CreateAccount both end by asking ASDataKeyManager for the account's data key
 * and passing it to GetClientResponse, which maps the account info, group features and global
 * settings into the response. Failures are logged as a warning and then thrown as HttpException
 * with status 403 and an SPResponseCode number. The injected helpers are held in read-only
 * properties set once by the constructor, and the only static state is the class logger.
 */
using System;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.BackupClient;
using Renvinex.Utilities.Exceptions;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Base64FormattingOptions = System.Base64FormattingOptions;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using SubSonic;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Account
{
    public class ASAccountApiService : IASAccountApiService
    {
        private IASDataKeyManager ASDataKeyManager { get; }

        private ILegacyMapper LegacyMapper { get; }

        private IPluginManager PluginManager { get; }

        private IClientRequestHelper ClientRequestHelper { get; }

        private IBackupAccountHelper BackupAccountHelper { get; }

        private IAgentInfoHelper AgentInfoHelper { get; }

        private IGroupFeatureHelper GroupFeatureHelper { get; }

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public bool CommsTestFlag { get; set; }

        public ASAccountApiService(
                IASDataKeyManager asDataKeyManager,
                ILegacyMapper legacyMapper,
                IPluginManager pluginManager,
                IClientRequestHelper clientRequestHelper,
                IBackupAccountHelper backupAccountHelper,
                IAgentInfoHelper agentInfoHelper,
                IGroupFeatureHelper groupFeatureHelper)
        {
            ASDataKeyManager = asDataKeyManager;
            LegacyMapper = legacyMapper;
            PluginManager = pluginManager;
            ClientRequestHelper = clientRequestHelper;
            BackupAccountHelper = backupAccountHelper;
            AgentInfoHelper = agentInfoHelper;
            GroupFeatureHelper = groupFeatureHelper;
        }

        #region Public Methods
        /// <summary>
        /// Checks in order that the account exists in the group, is not a legacy generation, that
        /// the encryption key and password are correct, and that the group has a licence. Each
        /// failed check throws before the next one runs. A missing group, missing account, wrong
        /// key and wrong password all produce the same 403 message and NO_LOGINS code, so the
        /// caller cannot tell which one failed; only the logged warning tells them apart.
        /// </summary>
        public ClientResponse GetAccountInfo(string @group, string account, string key, string password, CallContext callContext)
        {
            // Used only in log messages: with group "sales" the text is "sales" +
            // Globals.GroupAccountSeparator + account, and with a blank group it is just the
            // account name.
            var groupAccount = String.Empty;
            if (!string.IsNullOrWhiteSpace(@group))
                groupAccount = @group + Globals.GroupAccountSeparator;
            groupAccount += account;
            var invalidLoginMsg = $"Invalid login attempt to {groupAccount}";

            // Matches on both group name and account name, so an account name that exists only in
            // another group is treated as not found.
            var backupAccount =
                new BackupAccountInfoXCollection().Where(BackupAccountInfo.Columns.BackupGroup, group)
                                                  .Where(BackupAccountInfo.Columns.AccountName, account)
                                                  .Load()
                                                  .FirstOrDefault();
            if (backupAccount == null)
            {
                // AccountName or GroupName was not found - check the group
                var groupId = LegacyMapper.GetGroupId(group);
                // Both branches throw the identical exception; the group lookup only changes which
                // warning is logged.
                if (groupId != null)
                {
                    _logger.Warn($"{invalidLoginMsg}. Backup Account was not found");
                    throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.NO_LOGINS);
                }

                _logger.Warn($"{invalidLoginMsg}. Backup Group was not found");
                throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.NO_LOGINS);
            }

            // A null Generation passes. Example: Generation 2 with TypeId 0 gives "An ESE Backup
            // Client cannot connect to a DL-type Account" with BAD_GENERATION, and any other
            // TypeId gives "an SE" instead.
            if (backupAccount.Generation != null && backupAccount.Generation < 3)
            {
                var type = backupAccount.TypeId == 0 ? "a DL" : "an SE";
                var legacyErrorMsg = $"An ESE Backup Client cannot connect to {type}-type Account";
                _logger.Warn($"{invalidLoginMsg}. {legacyErrorMsg}");
                throw new HttpException(403, legacyErrorMsg, (int)SPResponseCode.BAD_GENERATION);
            }

            // The supplied key is checked as UTF-8 bytes against the account's FixedKey and Guid,
            // before the password is looked at.
            if (!SPUtils.CheckUserKey(backupAccount.FixedKey, backupAccount.Guid, key.ToUtf8()))
            {
                _logger.Warn($"{invalidLoginMsg}. Incorrect encryption key supplied");
                throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.NO_LOGINS);
            }

            // Check the password against the stored hash
            if (!backupAccount.PasswordHash.Equals(password.ToLegacySHA1Hash().ToBase64(Base64FormattingOptions.None)))
            {
                // Reached when the Base64 text, without line breaks, of the supplied password's
                // hash differs from the stored PasswordHash string.
                _logger.Warn($"{invalidLoginMsg}. Incorrect password supplied");
                throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.NO_LOGINS);
            }

            // Check that the group has enough licences for the account - PluginManager.GetAvailablePluginForGroup will return the id of
            // the plugin in the group with a usable licence if there is one, or -1 otherwise
            var availablePlugin = PluginManager.GetAvailablePluginForGroup(backupAccount.BackupGroupId, 3);

            // Any negative result means no usable licence. Unlike the credential failures, this
            // throws NO_ESE_LICENCE, so the client can tell a licence shortage from bad login
            // details.
            if (availablePlugin < 0)
            {
                _logger.Warn($"An additional Enterprise Server Edition licence is required for group {LegacyMapper.GetGroupName(backupAccount.BackupGroupId)} before you can connect to backup account {backupAccount.AccountName}");
                throw new HttpException(403, " Insufficient licence in group " + @group, (int)SPResponseCode.NO_ESE_LICENCE);
            }

            // If the user agent header was not supplied do not update agent info
            var userAgentInfo = callContext.Request.UserAgentInfo;
            // Agent info is updated only when ProductName is present and matches "BackupClient",
            // and the caller is not a generation 3 ESE client on an account below generation 3.
            if (!Formatting.IsNullOrEmpty(userAgentInfo.ProductName)
                && userAgentInfo.ProductName.SameText("BackupClient")
                && !(userAgentInfo.ClientType == ClientType.ESE && backupAccount.Generation < 3 && userAgentInfo.Generation == 3))
            {
                // Writes the caller's remote address into the request's own UserAgentInfo before
                // saving it, so the stored agent info records where the connection came from.
                callContext.Request.UserAgentInfo.ClientAddress = callContext.RemoteAddress;

                AgentInfoHelper.UpdateAgentInfo(backupAccount.Id, callContext.Request.UserAgentInfo);
            }

            byte[] dataKey;
            // If dataKey comes back null, GetClientResponse sends a null SettingKey instead of
            // deriving one.
            ASDataKeyManager.TryGetDataKey(null, backupAccount.Guid, key.ToUtf8(), out dataKey);

            return GetClientResponse(backupAccount, dataKey);
        }

        /// <summary>
        /// Builds a ClientRequest from the caller's account fields plus the client details in the
        /// user agent header, and asks ClientRequestHelper to create the account. It then reloads
        /// the account info and returns the same response shape as GetAccountInfo.
        /// </summary>
        public ClientResponse CreateAccount(IBaseClientRequest baseRequest, CallContext callContext)
        {
            // Client type, versions, licences and JVM details come from the user agent, not the
            // request body. A missing Generation defaults to Common.Globals.LegacyGenerationESE,
            // and a missing ProtocolVer defaults to Common.Globals.ClientProtocolVersion.
            var ua = callContext.Request.UserAgentInfo;

            // We should really move this logic in the Accounts API controller but
            // this is the agreed behaviour to keep code backwards compatible.
            var request = new ClientRequest()
            {
                AccountName = baseRequest.AccountName,
                GroupName = baseRequest.GroupName,
                GroupKey = baseRequest.GroupKey,
                Password = baseRequest.Password,
                EncryptionKey = baseRequest.EncryptionKey,
                Limit = baseRequest.Limit,
                Properties = baseRequest.Properties,

                Type = ua.ClientType,
                Generation = ua.Generation ?? Common.Globals.LegacyGenerationESE,
                ProtocolVersion = ua.ProtocolVer ?? Common.Globals.ClientProtocolVersion,
                Plugins = ua.Licences,
                Version = ua.Version,
                InfoString = ua.InfoString,
                Brand = ua.BrandId,
                JVM = new ClientJavaVM { OS = ua.OS, OSArchitecture = ua.OSArch, UpdateArchitecture = ua.UpdateArch, OSVersion = ua.OSVersion, Provider = ua.VM, Version = ua.VMVersion, VersionText = ua.VersionString },
                JreCompatibility = ua.JavaCompatibility,
                JrePackageVersion = ua.JavaPackageVersion
            };

            // The result is a tuple of created account, response code and message text; anything
            // but SUCCESSFUL aborts with a 403.
            var account = ClientRequestHelper.CreateAccount(request);
            if (account.Item2 != SPResponseCode.SUCCESSFUL)
            {
                // For BAD_GROUPKEY the helper's own text in Item3 is reported; any other failure
                // uses the code's description, and the code's integer value goes into the
                // exception.
                var err = account.Item2 == SPResponseCode.BAD_GROUPKEY ? account.Item3 : account.Item2.GetDescription();

                _logger.Warn(Resources.Account_x_for_Group_y_not_created_z, request.AccountName, request.GroupName, err);
                throw new HttpException(403, err, (int)account.Item2);
            }

            // The account info is loaded by request.AccountGuid after creation, and that same
            // record feeds both the storage server update and the response.
            var accountInfo = BackupAccountHelper.GetAccountInfo(request.AccountGuid);
            SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.BackupColor, request.GroupName, request.AccountGuid, request.AccountName, Resources.Account_created);

            IBackupAccount bAccount = account.Item1;
            // bAccount is passed by ref, so the helper may replace the reference held here.
            ClientRequestHelper.UpdateAccountSettingsOnSS(request, accountInfo, ref bAccount);

            byte[] dataKey;
            // Unlike GetAccountInfo, the key bytes come from request.UserKey rather than from
            // converting a key string here.
            ASDataKeyManager.TryGetDataKey(null, request.AccountGuid, request.UserKey, out dataKey);

            return GetClientResponse(accountInfo, dataKey);
        }

        /// <summary>
        /// Saves a DeploymentLog message instance in data store for debugging Agent Deployment
        /// failures
        /// </summary>
        public void SaveDeploymentLogs(dtoAgentDeployment agentDeployment, CallContext callContext)
        {
            // Selects only Id (column 0) and GroupKey (column 1), which the reader reads by
            // position below; changing the column order breaks those reads.
            var query = new Select(BackupGroupInfo.Columns.Id, BackupGroupInfo.Columns.GroupKey).From(BackupGroupInfo.Schema);
            // The group field may hold either a group GUID or a group path; the GUID test picks
            // which column to match.
            if (agentDeployment.group.IsGuid())
            {
                query = query.Where(BackupGroupInfo.Columns.GroupGuid).IsEqualTo(agentDeployment.group);
            }
            else
            {
                query = query.Where(BackupGroupInfo.Columns.GroupPath).IsEqualTo(agentDeployment.group);
            }

            using (var reader = query.ExecuteReader())
            {
                // Only the first matching row is read; no row means the group is unknown and
                // nothing is saved.
                if (!reader.Read())
                {
                    if (agentDeployment.group.IsGuid())
                        _logger.Warn(" Incorrect group GUID supplied");
                    else
                        _logger.Warn(" Incorrect group name supplied");
                    throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.UNKNOWN_GROUP);
                }

                // The supplied createKey must match the stored GroupKey exactly, otherwise the
                // request fails with INVALID_GROUP_KEY.
                if (!(reader.GetString(1).Equals(agentDeployment.createKey)))
                {
                    _logger.Warn(" Incorrect group key supplied");
                    throw new HttpException(403, Resources.One_or_more_of_the_specified_parameters_are_incorrect, (int)SPResponseCode.INVALID_GROUP_KEY);
                }

                // Takes the group Id from the query and copies account, date, state and messages
                // from the request unchanged; the record is saved while the reader is still open.
                var deployment = new AgentDeployment()
                {
                    BackupGroupId = reader.GetInt32(0),
                    BackupAccount = agentDeployment.account,
                    DeploymentDate = agentDeployment.date,
                    State = agentDeployment.state,
                    LogMessages = agentDeployment.logMessages
                };

                deployment.Save();
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Returns ClientResponse object.
        /// </summary>
        /// <param name="accountInfo">Object implementing the IBackupAccountInfo interface</param>
        /// <param name="dataKey">Data key from which the setting key is derived</param>
        /// <returns>ClientResponse object containing account info</returns>
        public ClientResponse GetClientResponse(IBackupAccountInfo accountInfo, byte[] dataKey)
        {
            // A null accountInfo is rejected up front, while a null dataKey is allowed and yields
            // a null SettingKey.
            if (accountInfo == null) throw new ArgumentNullException(nameof(accountInfo));
            ClientResponse resp = new ClientResponse();
            // The transport key is derived from the account GUID, the Unix epoch as a fixed time
            // and the data key, then Base64 encoded without line breaks. new Guid throws a
            // FormatException if accountInfo.Guid is not a valid GUID string.
            var key = dataKey == null ? null : CryptoUtils.CalcTransportKey(new Guid(accountInfo.Guid), Dates.UnixToDateTime(0d), dataKey).ToBase64(Base64FormattingOptions.None);
            var groupFeatures = GroupFeatureHelper.GetGroupFeatures(accountInfo.BackupGroupId);

            resp.AccountGuid = accountInfo.Guid;
            resp.AccountName = accountInfo.AccountName;
            resp.GroupName = accountInfo.BackupGroup;
            resp.GroupGuid = accountInfo.GroupGuid.ToString();
            resp.AllowOfflineAS = ASGlobals.Settings.AllowOfflineAS;
            resp.DisplayAdvert = accountInfo.GroupForceAdvert;
            resp.Disabled = !accountInfo.Active;
            // Stored limits are scaled by Globals.OneMibibyte, and a null HardLimit falls back to
            // Limit. For example, Limit 100 with no HardLimit gives both Limit and HardLimit 100 ×
            // OneMibibyte.
            resp.Limit = accountInfo.Limit * Globals.OneMibibyte;
            resp.HardLimit = accountInfo.HardLimit == null ? accountInfo.Limit * Globals.OneMibibyte : accountInfo.HardLimit.Value * Globals.OneMibibyte;
            resp.Registered = accountInfo.Registered;
            resp.StorageServer = accountInfo.StorageServerIpPort;
            // MirrorServers is null when no mirror server is set; otherwise it is a one-element
            // array with the mirror's IP and port.
            resp.MirrorServers = (accountInfo.MirrorServer.IsNullOrEmpty() ? null : new string[] { accountInfo.MirrorServerIpPort });
            resp.LastBackup = accountInfo.LastBackupDate;
            resp.BackupEnabled = accountInfo.BackupEnabled;
            // A missing threshold is sent as the fixed default 524288.
            resp.SmallFileThreshold = accountInfo.SmallFileThreshold ?? 524288L;
            resp.Profile = accountInfo.ParseProfile();
            resp.SettingKey = key;
            resp.SlaveAccountServers = accountInfo.GetSlaveAccountServers();
            // Instrumentation details are sent only when client instrumentation is enabled in the
            // base settings; otherwise the field is null.
            resp.ApplicationInsights = Globals.BaseSettings.ClientInstrumentationEnabled ? accountInfo.GetClientInstrumenation(accountInfo.ClientInstrumentation, accountInfo.BackupGroup, accountInfo.AccountName) : null;
            resp.SupportsDataErasures = accountInfo.ClientProtocolVersion >= SPConstants.ClientProtocolDataErasureSupportVersion;
            resp.PublicAccessURL = ASGlobals.PublicAccessURL;

            // The feature string is parsed as a comma-separated list of ints; if parsing yields
            // null, Features is null as well.
            resp.Features = groupFeatures.CSVtoList<int>()?.ToArray();
            return resp;
        }
        #endregion
    }
}
