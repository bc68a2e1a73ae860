/*
 * Exposes the account server's XML-RPC API: each public method tagged with XmlRpcMethod is one
 * remote call, named under service., group. or reports., and many of them only resolve names to
 * ids and hand the work to a manager or helper. The OnBeforeMethodInvoke override gates calls. It
 * pairs the incoming positional arguments with the C# parameter names from a table built once by
 * reflection, then asks the access control service for a decision. Managers are held as Lazy
 * values and built on first use, and the per-request caller is read from Globals.CallContext.
 * Server scans, database backup, licence check-in and report mail are queued through
 * ASConcurrentHelper, and OK is returned at once.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.AccountServer.ReportServer;
using Garmevan.StoragePlatform.AccountServer.Updates;
using Garmevan.StoragePlatform.AccountServerProtocol.Exceptions;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Resources = Garmevan.StoragePlatform.AccountServerProtocol.Properties.Resources;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using CookComputing.XmlRpc;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using SubSonic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Strings = Renvinex.Utilities.Strings;


namespace Garmevan.StoragePlatform.AccountServerProtocol.Rpc
{
    /// <summary>
    /// Description of XmlRpcService.
    /// </summary>
    public class ASXmlRpcService : SPXmlRpcService
    {
        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps each XML-RPC method name, such as "group.GetFreeSpace", to the parameters of the C#
        /// method that carries it, so OnBeforeMethodInvoke can turn positional arguments into named
        /// ones. It is filled once when the type is first used. If two methods declared the same
        /// XML-RPC name, ToDictionary would throw and the type could not be initialised.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ParameterInfo[]> _methodParameters = GetMethodParameters();

        /// <summary>
        /// Calls allowed by the console for Backup Accountadmins.
        /// </summary>
        public static List<string> AllGroupCalls { get; } = LoadRights();

        /// <summary>
        /// Each dependency is wrapped in Lazy and read only through the matching private property
        /// below, so a manager is created on the first call that needs it. A request that only
        /// touches the group manager never builds the report manager, for example.
        /// </summary>
        private readonly Lazy<IASManager> _asManager;
        private readonly Lazy<IASHouseKeeper> _asHouseKeeper;
        private readonly Lazy<IAccountManager> _accountManager;
        private readonly Lazy<IActivityManager> _activityManager;
        private readonly Lazy<IAccessManager> _accessManager;
        private readonly Lazy<IGroupManager> _groupManager;
        private readonly Lazy<IPluginManager> _pluginManager;
        private readonly Lazy<ILegacyMapper> _legacyMapper;
        private readonly Lazy<IReportManager> _reportManager;
        private readonly Lazy<ISmtpHelper> _smtpHelper;
        private readonly Lazy<IUpdateManagerGen1> _updateManagerGen1;
        private readonly Lazy<IClientRequestHelper> _clientRequestHelper;
        private readonly Lazy<IBackupAccountHelper> _backupAccountHelper;
        private readonly Lazy<IOnlineServerHelper> _onlineServerHelper;
        private readonly Lazy<IUpdateChecker> _updateChecker;
        private readonly Lazy<IASRestoreHelper> _asRestoreHelper;
        private readonly Lazy<IASServersHelper> _serversHelper;

        /// <summary>
        /// Stays null until the TaskManager property first reads it; after that it holds the base
        /// class's task manager cast to IASTaskManager.
        /// </summary>
        private IASTaskManager _taskManager;

        /// <summary>
        /// Created here rather than injected, one per service instance; SPLogin writes login
        /// records through it.
        /// </summary>
        private readonly IUserAccessLog _userAccessLog = new UserAccessLog();
        #endregion Fields

        #region Constructors
        /// <summary>
        /// </summary>
        public ASXmlRpcService(
            IServerStatus serverStatus,
            Lazy<ISPServerManager> spServerManager,
            Lazy<ISPTaskManager> taskManager,
            Lazy<IASManager> asManager,
            Lazy<IASHouseKeeper> asHouseKeeper,
            Lazy<IAccountManager> accountManager,
            Lazy<IActivityManager> activityManager,
            Lazy<IAccessManager> accessManager,
            Lazy<IGroupManager> groupManager,
            Lazy<IPluginManager> pluginManager,
            Lazy<ILegacyMapper> legacyMapper,
            Lazy<IReportManager> reportManager,
            Lazy<ISmtpHelper> smtpHelper,
            Lazy<IUpdateManagerGen1> updateManagerGen1,
            Lazy<IClientRequestHelper> clientRequestHelper,
            Lazy<IBackupAccountHelper> backupAccountHelper,
            Lazy<IOnlineServerHelper> onlineServerHelper,
            Lazy<IUpdateChecker> updateChecker,
            Lazy<ISPPasswordHelper> passwordHelper,
            Lazy<IASRestoreHelper> restoreHelper,
            Lazy<IASServersHelper> serversHelper,
            IASConcurrentHelper asConcurrentHelper,
            ICustomRightBasedAccessControlService accessControlService)
            : base(serverStatus, spServerManager, taskManager, passwordHelper)
        {
            // The server status, server manager, task manager and password helper go to the base
            // class. The Lazy dependencies are stored without reading Value, so nothing is
            // resolved while the service is built. ASConcurrentHelper and AccessControlService
            // arrive as plain instances and are stored as such.
            _logger.Trace("Class lifetime - creating ASXmlRpcService");

            _asManager = asManager;
            _asHouseKeeper = asHouseKeeper;
            _accountManager = accountManager;
            _accessManager = accessManager;
            _activityManager = activityManager;
            _groupManager = groupManager;
            _pluginManager = pluginManager;
            _legacyMapper = legacyMapper;
            _reportManager = reportManager;
            _smtpHelper = smtpHelper;
            _updateManagerGen1 = updateManagerGen1;
            _clientRequestHelper = clientRequestHelper;
            _backupAccountHelper = backupAccountHelper;
            _onlineServerHelper = onlineServerHelper;
            _updateChecker = updateChecker;
            _asRestoreHelper = restoreHelper;
            _serversHelper = serversHelper;
            ASConcurrentHelper = asConcurrentHelper;
            AccessControlService = accessControlService;
        }
        #endregion Constructors

        private IASManager ASManager
        {
            get
            {
                return _asManager.Value;
            }
        }

        private IASHouseKeeper ASHouseKeeper
        {
            get
            {
                return _asHouseKeeper.Value;
            }
        }

        private IAccountManager AccountManager
        {
            get
            {
                return _accountManager.Value;
            }
        }

        private IAccessManager AccessManager
        {
            get
            {
                return _accessManager.Value;
            }
        }

        private IActivityManager ActivityManager
        {
            get
            {
                return _activityManager.Value;
            }
        }

        private IGroupManager GroupManager
        {
            get
            {
                return _groupManager.Value;
            }
        }

        private IPluginManager PluginManager
        {
            get
            {
                return _pluginManager.Value;
            }
        }

        private ILegacyMapper LegacyMapper
        {
            get
            {
                return _legacyMapper.Value;
            }
        }

        private IReportManager ReportManager
        {
            get
            {
                return _reportManager.Value;
            }
        }

        private ISmtpHelper SmtpHelper
        {
            get
            {
                return _smtpHelper.Value;
            }
        }

        private IUpdateManagerGen1 UpdateManagerGen1
        {
            get
            {
                return _updateManagerGen1.Value;
            }
        }

        private IClientRequestHelper ClientRequestHelper
        {
            get
            {
                return _clientRequestHelper.Value;
            }
        }

        private IBackupAccountHelper BackupAccountHelper
        {
            get
            {
                return _backupAccountHelper.Value;
            }
        }

        private IOnlineServerHelper OnlineServerHelper
        {
            get
            {
                return _onlineServerHelper.Value;
            }
        }

        private IUpdateChecker UpdateChecker
        {
            get
            {
                return _updateChecker.Value;
            }
        }

        private IASRestoreHelper ASRestoreHelper
        {
            get
            {
                return _asRestoreHelper.Value;
            }
        }

        private IASServersHelper ServersHelper
        {
            get
            {
                return _serversHelper.Value;
            }
        }

        /// <summary>
        /// Not lazy. It is used by exactly four calls to queue work: CheckServers,
        /// BackupServerFiles, UpdateLicenseInfo and EmailReportNow.
        /// </summary>
        private IASConcurrentHelper ASConcurrentHelper { get; }

        /// <summary>
        /// Gets the access control service.
        /// </summary>
        /// <value>
        /// The access control service.
        /// </value>
        private ICustomRightBasedAccessControlService AccessControlService { get; }

        /// <summary>
        /// The base class holds its task manager as ISPTaskManager. This property casts it to
        /// IASTaskManager once and keeps the result in _taskManager. If the injected manager does
        /// not implement IASTaskManager, the cast throws InvalidCastException. The only reader is
        /// SetVariableValues when AutoUpdateBackupClient is set, so that is where the cast first
        /// runs.
        /// </summary>
        private IASTaskManager TaskManager
        {
            get
            {
                return _taskManager ?? (_taskManager = (IASTaskManager)SPTaskManager);
            }
        }

        /// <summary>
        /// Builds AllGroupCalls from the XML-RPC description of this type. Every method name is
        /// lower-cased and kept only if it starts with "group." or "reports.", so "group.GetRights"
        /// is stored as "group.getrights" and "service.SPLogin" is left out. A lookup in this list
        /// has to use the lower-case form. The group.SE_* calls near the end of the type are
        /// included by the same prefix rule.
        /// </summary>
        private static List<string> LoadRights()
        {
            List<string> serverRights = CookComputing.XmlRpc.XmlRpcServiceInfo.CreateServiceInfo(typeof(ASXmlRpcService))
                .Methods
                .Select(m => new { parameterInfo = m, name = m.XmlRpcName.ToLower() })
                .Where(a => a.name.StartsWith("group.") || a.name.StartsWith("reports."))
                .Select(a => a.name)
                .ToList();

            return serverRights;
        }

        /// <summary>
        /// Runs the base check first, then builds a name-to-value map of the arguments and lets
        /// AccessControlService decide from the method name and that map. Any exception is caught,
        /// logged at Debug and turned into false, so the call is refused instead of failing. This
        /// covers an exception from the base check, a method name missing from _methodParameters
        /// (the ConcurrentDictionary indexer throws), fewer args than parameters, or a failure
        /// inside the access service.
        /// </summary>
        protected override bool OnBeforeMethodInvoke(string method, object[] args)
        {
            // Captured before the try so that the catch block can still log the caller's name.
            var callContext = Globals.CallContext;
            try
            {
                base.OnBeforeMethodInvoke(method, args);
                // Each parameter's Position indexes into args: "group.GetFreeSpace" called with
                // ["Sales", "pw"] gives {groupName: "Sales", groupPassword: "pw"}. The keys come
                // from the C# signature, so renaming a parameter of an RPC method changes what the
                // access service sees, even though the wire call stays the same.
                var parameters = _methodParameters[method].ToDictionary(k => k.Name, v => args[v.Position]);
                // The map is wrapped in a ReadOnlyDictionary, so the access service cannot add,
                // remove or replace entries.
                return AccessControlService.HasRequiredRight(method, new ReadOnlyDictionary<string, object>(parameters));
            }
            catch (Exception ex)
            {
                _logger.Debug("XmlRpc call {0} made by {1} could not be granted access: {2}", method, callContext.UserName, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Type.GetMethods returns public static and instance methods, including public ones
        /// inherited from the base class, so any attributed base method is keyed here too.
        /// SingleOrDefault throws if one method carries two XmlRpcMethod attributes. Keys are the
        /// attribute's Method text exactly as written, for example "service.SPLogin". Unlike
        /// LoadRights there is no lower-casing, and the default comparer makes lookups
        /// case-sensitive.
        /// </summary>
        private static ConcurrentDictionary<string, ParameterInfo[]> GetMethodParameters()
        {
            var methodParameters = typeof(ASXmlRpcService).GetMethods()
                .Select(s => new
                {
                    method = s,
                    attribute = s.GetCustomAttributes(typeof(XmlRpcMethodAttribute), false).SingleOrDefault() as XmlRpcMethodAttribute
                })
                .Where(w => w.attribute != null)
                .ToDictionary(k => k.attribute.Method, v => v.method.GetParameters());
            return new ConcurrentDictionary<string, ParameterInfo[]>(methodParameters);
        }

        #region Service Methods

        #region ACCOUNT METHODS

        /// <summary>
        /// Authenticates and gets various information for the access user
        /// </summary>
        /// <returns>Returns the AccessRights structure</returns>
        [XmlRpcMethod("service.SPLogin", Description = "Authenticates and gets various information for the access user")]
        public AccessRights SPLogin()
        {
            // Builds the caller's AccessRights. It starts from AccessManager.GetAccessRights, may
            // replace the rights list according to the kind of caller, then adds the update URL,
            // search portal URL and page size. The checks run in order: ReadOnly beats GroupAdmin,
            // and inside GroupAdmin a role id beats StorageAdmin, which beats a plain group admin.
            // A caller who matches none of these keeps the rights returned by GetAccessRights. It
            // also stores the login time and, for sessions without a bearer token, writes a login
            // record.
            CallContext callContext = Globals.CallContext;
            _logger.Info(Resources.User_x_requesting_login, callContext.UserName);
            // This runs before any lookup. When IsRequestFromSPConsole returns true for version
            // 18.1, the caller gets ConsoleUpgradeRequiredException, with no access rights, no
            // saved login time and no login record.
            if (Globals.CallContext.IsRequestFromSPConsole(null, new Version(18, 1, 0, 0)))
            {
                throw new ConsoleUpgradeRequiredException(
                    "Your Console is outdated." + Environment.NewLine + Environment.NewLine +
                    "Please obtain the latest SP Console from the Renvinex Partner Portal or your reseller. Thereafter updates are automatic."
                    );
            }

            AccessRights access = AccessManager.GetAccessRights(callContext);

            if (callContext.ReadOnly)
            {
                // Read-only callers are matched first, so a caller flagged both ReadOnly and
                // GroupAdmin gets only the read-only call list.
                access.rights = AccessControlService.AllowedCallsByReadOnlyAdmin.ToArray();
            }
            else if (callContext.GroupAdmin)
            {
                if (callContext.RoleId != null)
                {
                    // Role rights and views are applied only when IsRequestFromSPConsole returns
                    // false for the tenant-support minimum version. When it returns true, the role
                    // holder keeps the rights and checkRights value that GetAccessRights produced.
                    if (!Globals.CallContext.IsRequestFromSPConsole(null, ASGlobals.MinimumConsoleVersionForTenantSupport))
                    {
                        access.rights = AccessManager.GetAccessRoleRights(callContext.RoleId.Value).ToArray();
                        access.views = AccessManager.GetAccessRoleViews(callContext.RoleId.Value);
                        access.checkRights = true;
                    }
                }
                else if (callContext.StorageAdmin)
                {
                    access.rights = AccessControlService.AllowedCallsByStorageAdmin.ToArray();
                }
                else
                {
                    access.rights = AccessControlService.AllowedCallsByGroupAdmin.ToArray();
                }
            }

            // GetConsoleUpdateUrl returns null when no console update applies, and that null is
            // passed on unchanged.
            access.updateUrl = GetConsoleUpdateUrl(callContext);
            access.searchPortalUrl = ASGlobals.Settings.SearchPortalUrl;
            access.defaultPageSize = ASGlobals.Settings.XmlRpcPageSize;

            // update the login date-time
            int? userId = null;
            string baseUrl = null;
            // The built-in "admin" name is skipped, so in this method it gets no LastLoginTime,
            // and its login record carries a null userId and a null baseUrl.
            if (!callContext.UserName.SameText("admin"))
            {
                // Loads the access user by name. IsNew means no stored row matched; in that case
                // nothing is saved and userId stays null.
                AccessUser user = new AccessUser(AccessUser.Columns.Name, callContext.UserName);
                if (!user.IsNew)
                {
                    // The login time is set and the user record saved.
                    user.LastLoginTime = DateTime.UtcNow;
                    user.Save();
                    userId = user.Id;
                    // baseUrl stays null when the user has no tenant.
                    baseUrl = user.Tenant?.BaseUrl;
                }
            }

            // Login records are written only for sessions without a bearer token.
            if (!callContext.Session.HasBearerToken)
            {
                var ip = callContext.RemoteAddress;
                var userAgentString = callContext.Request?.UserAgent;
                string appId = null;

                // TryGetValue leaves appId null when the AppId header is missing. The ?. means a
                // context with no request skips the header read entirely.
                callContext.Request?.RequestHeaders.TryGetValue("AppId", out appId);

                // if we didn't get an AppId, try infer it
                if (Strings.Formatting.IsNullOrEmpty(appId) && !Strings.Formatting.IsNullOrEmpty(userAgentString))
                {
                    // A user agent that parses as the console yields "SPConsole". Any other agent
                    // leaves appId null, and null is what the access log receives.
                    var userAgentInfo = new UserAgentInfo(userAgentString);

                    if (userAgentInfo.IsSPConsole)
                    {
                        appId = "SPConsole";
                    }
                }

                _userAccessLog.LogUserAccessLogin(appId, callContext.UserName, userId, userAgentString, ip, baseUrl);
            }

            return access;
        }

        private string GetConsoleUpdateUrl(CallContext callContext)
        {
            var url = UpdateChecker.CheckForConsoleUpdate(callContext.Request.UserAgentInfo.BrandId);
            if (url == null)
            {
                return null;
            }

            // url will be a local path below the update search path
            // but we want a web path below /updates on the requested host
            string resolvedUrl = url.Substring(Globals.BaseSettings.SPUpdateSearchPath.Length);

            // the URL will be relative to the root website
            return "http://" + callContext.Request.Host + "/updates" + resolvedUrl.Replace('\\', '/');
        }

        /// <summary>
        /// Answers a list of setting names with a struct of name to value, filled one switch case
        /// per name. Callers that are neither Admin nor StorageAdmin get an empty struct. A name
        /// with no case and no "smtp" prefix is logged and answered with an empty string, so an
        /// older client asking for a removed setting still gets an entry. XmlRpcStruct.Add throws
        /// when a key is added twice, so a request that repeats a name fails as a whole.
        /// </summary>
        [XmlRpcMethod("service.GetVariableValues", Description = "Get Global Variable Values")]
        public XmlRpcStruct GetVariableValues(string[] Variables)
        {
            XmlRpcStruct result = new XmlRpcStruct();
            CallContext callContext = Globals.CallContext;
            // Storage admins pass this check, but some cases below withhold values from them.
            if (!callContext.Admin && !callContext.StorageAdmin)
            {
                return result;
            }

            ASSettings settings = ASGlobals.Settings;

            foreach (string variableName in Variables)
            {
                switch (variableName)
                {
                    case "ServerGuid":
                        result.Add(variableName, settings.ServerGuid);
                        break;
                    case "MasterAdminName":
                        // Always the fixed text "admin", the same name that SPLogin, GetGroups and
                        // ChangePassword treat specially.
                        result.Add(variableName, "admin");
                        break;
                    case "MasterPassword":
                    case "FSMasterPassword":
                        // Both master password names throw ConsoleUpgradeRequiredException when
                        // the server does not allow the request, which aborts the whole call.
                        if (!ASGlobals.AllowRequestForMasterPassword)
                        {
                            throw new ConsoleUpgradeRequiredException();
                        }

                        // The value is added only for callers who are not storage admins and whose
                        // session has no bearer token; a missing session counts as having no
                        // token. For every other caller the key is left out of the result.
                        if (!callContext.StorageAdmin && (callContext.Session == null || !callContext.Session.HasBearerToken))
                        {
                            result.Add(variableName, settings.AdminPass);
                        }

                        break;
                    case "DbBackupServer":
                        // The ?? string.Empty keeps an unset value from being sent as null; the
                        // same pattern is used for the other optional text settings.
                        result.Add(variableName, settings.DbBackupServerGuid ?? string.Empty);
                        break;
                    case "GroupMessage":
                        result.Add(variableName, settings.GroupMessage ?? string.Empty);
                        break;
                    case "AdvertURL":
                        result.Add(variableName, settings.AdvertURL ?? string.Empty);
                        break;
                    case "AutoUpdateBackupClient":
                        result.Add(variableName, settings.AutoUpdateBackupClient.ToString());
                        break;
                    case "GetLatestClientUpdatesFromLS":
                        // The wire name ends in LS while the stored property ends in US.
                        // SetVariableValues uses the same pairing, so reads and writes agree.
                        result.Add(variableName, settings.GetLatestClientUpdatesFromUS.ToString());
                        break;
                    case "UpdateSearchPath":
                        result.Add(variableName, settings.UpdateSearchPath ?? string.Empty);
                        break;
                    case "Bindings":
                        // PublicIp is joined into a CSV. When IsAllIps reports that the list means
                        // every address, the machine's IPList is sent instead, so the caller sees
                        // concrete addresses.
                        string bindings = settings.PublicIp.ToCSV();
                        if (bindings.IsAllIps())
                        {
                            bindings = CommonSettings.IPList.ToCSV();
                        }
                        result.Add(variableName, bindings);
                        break;
                    case "IPList":
                        result.Add(variableName, CommonSettings.IPList.ToCSV());
                        break;
                    case "DataRoot":
                        result.Add(variableName, settings.DataRoot);
                        break;
                    case "Activation":
                        // Packs licence facts into one comma-separated name=value text in a fixed
                        // order. With MaxAccounts at 500 the text starts "users=500,registered=",
                        // followed by the customer name, expiry, allocation, report server expiry
                        // and activation URL.
                        string key = "users={0},registered={1},expire={2},maxallocation={3},reportserver={4},activationurl={5}".FormatWith(
                            ASGlobals.MaxAccounts,
                            ASGlobals.CustomerName,
                            ASGlobals.ExpiryDate,
                            ASGlobals.MaxAllocationGB,
                            ASGlobals.RSExpiryDate,
                            ASGlobals.WebAccessUrl
                            );
                        result.Add(variableName, key);
                        break;
                    case "ActivationKey":
                        result.Add(variableName, settings.ActivationKey);
                        break;
                    case "NotifyFromAddress":
                        result.Add(variableName, settings.NotifyFromAddress ?? string.Empty);
                        break;
                    case "NotifyToAddress":
                        result.Add(variableName, settings.NotifyToAddress ?? string.Empty);
                        break;
                    case "cert":
                        result.Add(variableName, Globals.CertificateDetails);
                        break;
                    case "Version":
                        result.Add(variableName, Globals.Version.ToString());
                        break;
                    case "Platform":
                        result.Add(variableName, Globals.PlatformDescription);
                        break;
                    case "Processor":
                        result.Add(variableName, ComputerInfo.GetProcessorDescription());
                        break;
                    case "Memory":
                        // Total physical memory is converted from bytes to whole MiB by integer
                        // division: 17179869184 bytes gives 16384. The cast to int fits the 32-bit
                        // XML-RPC integer type.
                        result.Add(variableName, (int)(ComputerInfo.TotalPhysicalMemory / 1048576));
                        break;
                    case "UseCRL":
                        result.Add(variableName, settings.UseCRL.ToString());
                        break;
                    case "UpdateCRLFromLS":
                        result.Add(variableName, settings.UpdateCRLFromLS.ToString());
                        break;
                    case "SMTPsettings":
                        // continue skips the Add, so a storage admin's result has no SMTPsettings
                        // key at all.
                        if (!callContext.Admin)
                        {
                            continue;
                        }

                        // When nothing is stored, a template is sent instead: empty Host, Port,
                        // User, Password and TestToAddress, with LoginType NONE.
                        result.Add(variableName, settings.SMTPSettings.IsNullOrEmpty() ? "Host=,Port=,LoginType=NONE,User=,Password=,TestToAddress=" : settings.SMTPSettings);
                        break;
                    case "SMTPNotifications":
                        // Notification names are joined with commas, for example ["A", "B"] gives
                        // "A,B"; an empty list gives "".
                        StringBuilder notifications = new StringBuilder();
                        List<string> nots = ReportManager.GetNotifications();

                        foreach (string notification in nots)
                        {
                            if (notifications.Length > 0)
                            {
                                notifications.Append(',');
                            }

                            notifications.Append(notification);
                        }

                        result.Add(variableName, notifications.ToString());
                        break;
                    case "Servers":
                        result.Add(variableName, ServersHelper.GetServers().ToArray());
                        break;
                    case "Regions":
                        result.Add(variableName, ASManager.GetRegions().ToArray());
                        break;
                    case "PlatformUpdateEnabled":
                        result.Add(variableName, settings.PlatformUpdateEnabled.ToString());
                        break;
                    case "PlatformUpdateAction":
                        result.Add(variableName, settings.PlatformUpdateAction.ToString());
                        break;
                    case "PlatformUpdateReleaseType":
                        result.Add(variableName, settings.PlatformUpdateReleaseType.ToString());
                        break;
                    case "DownloadConsoleInstaller":
                        result.Add(variableName, settings.DownloadConsoleInstaller.ToString());
                        break;
                    case "PlatformUpdateEmailAddress":
                        // On a slave the key is left out entirely. Elsewhere, a failure while
                        // reading the report address is logged at Debug and also leaves the key
                        // out, rather than failing the call.
                        if (ASGlobals.Settings.IsSlave)
                        {
                            continue;
                        }

                        try
                        {
                            result.Add(variableName, ReportManager.GetReportMailToAddress(ReportConstants.SmtpUpdateAvailableReport));
                        }
                        catch (Exception e)
                        {
                            _logger.Debug(e, "Could not get PlatformUpdateEmailAddress: {0}", e.Message);
                        }

                        break;
                    default:
                        // Names that reach the default case and start with "smtp" in any case are
                        // treated as per-notification settings. Both "SmtpDailyReport" and
                        // "smtpsettings" land here, because the switch only matched the exact
                        // "SMTPsettings" spelling. Their GetNotificationDetails entries are joined
                        // with commas.
                        if (variableName.ToLowerInvariant().StartsWith("smtp"))
                        {
                            StringBuilder nameValues = new StringBuilder();
                            List<string> smtps = ReportManager.GetNotificationDetails(variableName);

                            foreach (string smtp in smtps)
                            {
                                if (nameValues.Length > 0)
                                {
                                    nameValues.Append(',');
                                }

                                nameValues.Append(smtp);
                            }

                            result.Add(variableName, nameValues.ToString());
                            break;
                        }

                        _logger.Debug("Request for unknown or deprecated setting: " + variableName);
                        result.Add(variableName, string.Empty);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Applies each name/value pair to the settings object, then saves once at the end with
        /// SettingsManager.Save. Every value is cast to string, so a non-string value throws
        /// InvalidCastException and stops the loop before the save; assignments already made by
        /// then are not saved by this call. Names with no case, including read-only ones such as
        /// ServerGuid or MasterPassword, are logged at Debug and ignored.
        /// </summary>
        [XmlRpcMethod("service.SetVariableValues", Description = "Set Global Variable Values")]
        public string SetVariableValues(XmlRpcStruct nameValues)
        {
            ASSettings settings = ASGlobals.Settings;

            foreach (KeyValuePair<string, object> kvp in nameValues)
            {
                string value = (string)kvp.Value;
                switch (kvp.Key)
                {
                    case "DbBackupServer":
                        settings.DbBackupServerGuid = value;
                        break;
                    case "GroupMessage":
                        settings.GroupMessage = value;
                        break;
                    case "AdvertURL":
                        settings.AdvertURL = value;
                        break;
                    case "AutoUpdateBackupClient":
                        settings.AutoUpdateBackupClient = value.ToBool(false);
                        // Besides storing the flag, this queues an UpdateBackupClient task
                        // carrying the raw text under SetGlobalAutoUpdate. It is the only place
                        // TaskManager is read, so that property's cast first runs here.
                        TaskManager.QueueTask(AccountServerTasks.UpdateBackupClient, new Dictionary<string, string> { { "SetGlobalAutoUpdate", value } });
                        break;
                    case "UpdateSearchPath":
                        settings.UpdateSearchPath = value;
                        break;
                    case "GetLatestClientUpdatesFromLS":
                        settings.GetLatestClientUpdatesFromUS = value.ToBool(false);
                        break;
                    case "Bindings":
                        // The CSV is split and replaces PublicIp. Reading it back through
                        // GetVariableValues may return IPList instead, when the stored list means
                        // every address.
                        settings.PublicIp = value.CSVtoList();
                        break;
                    case "UseCRL":
                        settings.UseCRL = value.ToBool(false);
                        break;
                    case "UpdateCRLFromLS":
                        settings.UpdateCRLFromLS = value.ToBool(false);
                        break;
                    case "NotifyFromAddress":
                        settings.NotifyFromAddress = value;
                        break;
                    case "NotifyToAddress":
                        settings.NotifyToAddress = value;
                        break;
                    case "SMTPsettings":
                        settings.SMTPSettings = value;
                        break;
                    case "PlatformUpdateEnabled":
                        settings.PlatformUpdateEnabled = value.ToBool(false);
                        break;
                    case "PlatformUpdateEmailAddress":
                        // On a slave the value is ignored. Elsewhere it is written through
                        // ReportManager at once, not through the settings save at the end of the
                        // method.
                        if (ASGlobals.Settings.IsSlave)
                        {
                            break;
                        }

                        ReportManager.SetReportMailToAddress(ReportConstants.SmtpUpdateAvailableReport, value);
                        break;
                    case "PlatformUpdateReleaseType":
                        settings.PlatformUpdateReleaseType = value.ToEnum<UpdateReleaseType>();
                        break;
                    case "PlatformUpdateAction":
                        settings.PlatformUpdateAction = value.ToEnum<UpdateAction>();
                        break;
                    case "DownloadConsoleInstaller":
                        settings.DownloadConsoleInstaller = value.ToBool(false);
                        break;
                    default:
                        // Other names starting with "smtp" in any case are notification settings.
                        // The value is split as a CSV and loaded into a name/value dictionary with
                        // case-insensitive keys, then stored under the original name with
                        // SetNotificationDetails. This also catches "smtpsettings" written in a
                        // case other than "SMTPsettings".
                        if (kvp.Key.StartsWith("smtp", StringComparison.OrdinalIgnoreCase))
                        {
                            List<string> smtpSettings = value.CSVtoList();
                            var smtpNameValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            smtpNameValues.AddNameValueList(smtpSettings);
                            ReportManager.SetNotificationDetails(kvp.Key, smtpNameValues);
                            break;
                        }

                        _logger.Debug("Unknown or deprecated setting: " + kvp.Key);
                        break;
                }
            }

            // The one save covers every assignment on the settings object. Changes made through
            // ReportManager above were already written on their own.
            SettingsManager.Save(settings);

            return "OK";
        }
        #endregion Account Methods

        #region CONNECTIVITY METHODS

        /// <summary>
        /// Add a StorageServer to the AccountServer
        /// </summary>
        /// <param name="serverSettings">Server name/IP and createKey (<see cref="OnboardStorageServerInfo"/>)</param>
        /// <returns>Code indicating success or failure</returns>
        [XmlRpcMethod("service.AddFileServer", Description = "Add a StorageServer to the AccountServer")]
        public string AddStorageServer(XmlRpcStruct serverSettings)
        {
            // Reads host, port and createKey from the struct; storagePoolId is optional. A missing
            // port yields null, which cannot be unboxed to int and throws, and a port or pool id
            // sent as a string such as "8080" fails the cast too. A missing or empty createKey is
            // rejected with ArgumentException before OnlineServerHelper.AddServer is reached.
            string serverName = (string)serverSettings["host"];
            int serverPort = (int)serverSettings["port"];
            string createKey = (string)serverSettings["createKey"];
            int? storagePoolId = null;

            if (serverSettings.ContainsKey("storagePoolId"))
            {
                storagePoolId = (int)serverSettings["storagePoolId"];
            }

            if (createKey.IsNullOrEmpty())
            {
                throw new ArgumentException(Resources.A_valid_one_time_password_is_required_in_order_to_add_a_StorageServer);
            }

            OnlineServerHelper.AddServer(PresetServerType.StorageServer, serverName, serverPort, createKey, storagePoolId, Globals.CallContext);

            return "OK";
        }

        /// <summary>
        /// Add a Slave AccountServer to the AccountServer
        /// </summary>
        /// <param name="serverSettings">Server name/IP and createKey (<see cref="OnboardAccountServerInfo"/>)</param>
        /// <returns>Code indicating success or failure</returns>
        [XmlRpcMethod("service.AddSlaveAccountServer", Description = "Add a Slave AccountServer to the AccountServer")]
        public string AddSlaveAccountServer(XmlRpcStruct serverSettings)
        {
            // Same shape as AddStorageServer but without a storage pool: the slave type and a null
            // pool id go to AddServer.
            string serverName = (string)serverSettings["host"];
            int serverPort = (int)serverSettings["port"];
            string createKey = (string)serverSettings["createKey"];

            if (createKey.IsNullOrEmpty())
            {
                throw new ArgumentException(Resources.A_valid_one_time_password_is_required_in_order_to_add_a_Slave_AccountServer);
            }

            OnlineServerHelper.AddServer(PresetServerType.SlaveAccountServer, serverName, serverPort, createKey, null, Globals.CallContext);

            return "OK";
        }

        /// <summary>
        /// Add a server to the DB to allow the AccountServer to monitor progress
        /// </summary>
        /// <param name="serverSettings">Name/value pairs of the new server</param>
        /// <returns>Code indicating success or failure</returns>
        [XmlRpcMethod("service.MonitorServer", Description = "Add a server to the DB to allow the AccountServer to monitor progress")]
        public string MonitorServer(XmlRpcStruct serverSettings)
        {
            // The type arrives as an int and the enum cast accepts any value. GetServerId serves
            // as the existence test. An ApplicationException from it is read as "not known yet",
            // and the server is added with no createKey. Any other exception propagates. A normal
            // return means the server is already tracked, and a text message comes back instead of
            // OK.
            PresetServerType type = (PresetServerType)(int)serverSettings["type"];
            string serverName = (string)serverSettings["host"];
            int serverPort = (int)serverSettings["port"];
            int? storagePoolId = null;

            if (serverSettings.ContainsKey("storagePoolId"))
            {
                storagePoolId = (int)serverSettings["storagePoolId"];
            }

            try
            {
                LegacyMapper.GetServerId(serverName, serverPort, type);
            }
            catch (ApplicationException)
            {
                OnlineServerHelper.AddServer(type, serverName, serverPort, null, storagePoolId, Globals.CallContext);
                return "OK";
            }

            return "Server is already monitored by the account server";
        }


        [XmlRpcMethod("service.CheckServers", Description = "Scan for new mirror servers")]
        public string CheckServers()
        {
            // The scan is queued and OK comes back before it runs, so its errors do not reach the
            // caller. The delegate resolves IOnlineServerHelper from the provider it is handed,
            // not from this instance's Lazy field.
            ASConcurrentHelper.Queue(provider =>
            {
                provider.GetRequiredService<IOnlineServerHelper>().CheckForNewServers();
            });

            return "OK";
        }

        /// <summary>
        /// Remove a StorageServer from the AccountServer
        /// </summary>
        /// <param name="serverSettings">Server name/IP (<see cref="OnboardStorageServerInfo"/>)</param>
        /// <returns>Code indicating success or failure</returns>
        [XmlRpcMethod("service.RemoveFileServer", Description = "Remove a StorageServer from the AccountServer")]
        public string RemoveStorageServer(XmlRpcStruct serverSettings)
        {
            // Host and port select the server; "port" must be present as an XML-RPC int.
            string serverName = (string)serverSettings["host"];
            int serverPort = (int)serverSettings["port"];

            OnlineServerHelper.RemoveServer(PresetServerType.StorageServer, serverName, serverPort);

            return "OK";
        }

        /// <summary>
        /// Remove a SlaveAccountServer from the AccountServer
        /// </summary>
        /// <param name="serverSettings">Server name/IP</param>
        /// <returns>Result of the operation</returns>
        [XmlRpcMethod("service.RemoveSlaveServer", Description = "Remove a SlaveAccountServer from the AccountServer")]
        public string RemoveSlaveServer(XmlRpcStruct serverSettings)
        {
            string serverName = (string)serverSettings["host"];
            int serverPort = (int)serverSettings["port"];

            OnlineServerHelper.RemoveServer(PresetServerType.SlaveAccountServer, serverName, serverPort);

            return "OK";
        }

        [XmlRpcMethod("service.RemoveServer", Description = "Remove a Server from the AccountServer")]
        public string RemoveServer(BaseServerProperties serverSettings)
        {
            // The server type comes from the struct and is cast to PresetServerType, so this one
            // call covers any server type. RemoveFileServer and RemoveSlaveServer instead fix the
            // type.
            OnlineServerHelper.RemoveServer((PresetServerType)serverSettings.ServerType, serverSettings.Host, serverSettings.Port);

            return "OK";
        }

        /// <summary>
        /// Returns a list of StorageServer Names linked to the AccountServer
        /// </summary>
        /// <returns>Array of formatted server names and ports</returns>
        [XmlRpcMethod("service.GetFileServers", Description = "Returns a list of StorageServer Names linked to the AccountServer")]
        public string[] GetFileServers(string groupPassword)
        {
            _logger.Info(Resources.Retrieving_StorageServer_names);

            // The groupPassword argument doubles as an optional filter. "groupid=12", with the key
            // in any case, limits the list to group 12's storage servers. Anything else returns
            // every storage server: null, empty, "groupid=abc", or "groupid=1=2", which splits
            // into three parts.
            if (!Strings.Formatting.IsNullOrEmpty(groupPassword))
            {
                string[] s = groupPassword.Split('=');
                if (s.Length == 2 && s[0].Equals("groupid", StringComparison.OrdinalIgnoreCase) && int.TryParse(s[1], out int groupId))
                {
                    return ServersHelper.GetStorageServers(groupId).ToArray();
                }
            }

            return ServersHelper.GetStorageServers().ToArray();
        }

        /// <summary>
        /// Returns a list of SlaveAccountServer Names linked to the AccountServer
        /// </summary>
        /// <returns>Array of formatted server names and ports</returns>
        [XmlRpcMethod("service.GetSlaveServers", Description = "Returns a list of SlaveAccountServer Names linked to the AccountServer")]
        public string[] GetSlaveServers(string groupPassword)
        {
            _logger.Info(Resources.Retrieving_SlaveAccountServer_names);

            return LegacyMapper.GetAccountServers().ToArray();
        }

        /// <summary>
        /// Returns a list of all server the AS has in its database
        /// </summary>
        /// <returns>A list of <see cref="ServerInfo"/>s for all servers</returns>
        [XmlRpcMethod("service.GetAllServers", Description = "Returns a list of all server the AS has in its database")]
        public ServerInfo[] GetAllServers(string groupPassword)
        {
            _logger.Info("Retrieving all server details");

            return ServersHelper.GetServerInfo().ToArray();
        }


        /// <summary>
        /// Returns a list of MirrorServer details linked to the AccountServer
        /// </summary>
        /// <returns>List of server objects (<see cref="ServerInfo"/>)</returns>
        [XmlRpcMethod("service.GetMirrorServers", Description = "Returns a list of MirrorServer details linked to the AccountServer")]
        public ServerInfo[] GetMirrorServers()
        {
            _logger.Info("Retrieving MirrorServer Details");

            return ServersHelper.GetServerInfo(PresetServerType.MirrorServer).ToArray();
        }

        /// <summary>
        /// Returns a list of StorageServer details linked to the AccountServer
        /// </summary>
        /// <returns>List of server objects (<see cref="ServerInfo"/>)</returns>
        [XmlRpcMethod("service.GetStorageServers", Description = "Returns a list of StorageServer details linked to the AccountServer")]
        public StorageServerInfo[] GetStorageServers()
        {
            _logger.Info(Resources.Retrieving_StorageServer_Details);

            return ServersHelper.GetStorageServerInfo().ToArray();
        }

        /// <summary>
        /// Returns a list of StorageServer details linked to the AccountServer
        /// </summary>
        /// <returns>List of server objects (<see cref="ServerInfo"/>)</returns>
        [XmlRpcMethod("service.GetStoragePoolServers", Description = "Returns a list of StorageServer details linked to the AccountServer")]
        public StorageServerInfo[] GetStoragePoolServers(int Id)
        {
            _logger.Info(Resources.Retrieving_StorageServer_Details);

            return ServersHelper.GetStorageServerInfo(Id).ToArray();
        }


        /// <summary>
        /// Updates the details of a StorageServer linked to the AccountServer
        /// </summary>
        /// <returns>Code indicating success</returns>
        [XmlRpcMethod("service.UpdateStorageServer", Description = "Returns a list of StorageServer details linked to the AccountServer")]
        public string UpdateStorageServers(ServerInfo serverInfo)
        {
            _logger.Info(Resources.Updating_StorageServer_Details);

            OnlineServerHelper.UpdateStorageServer(serverInfo);

            return "OK";
        }


        [XmlRpcMethod("service.OverrideServerIp", Description = "Overrides a backup server Ip and Port")]
        public string OverrideServerIp(string ip, int port, string newIp, int newPort)
        {
            // The current ip and port are resolved to a server id through LegacyMapper, and the
            // new address and port are then set on that id.
            OnlineServerHelper.OverrideServerIp(LegacyMapper.GetServerId(ip, port), newIp, newPort);

            return "OK";
        }
        #endregion SERVER METHODS

        #region PLUGIN METHODS

        /// <summary>
        /// Gets all the plug-in data for a AccountServer
        /// </summary>
        /// <returns>Array of plugin information names</returns>
        [XmlRpcMethod("service.GetPluginInformation", Description = "Gets all the plug-in data for a AccountServer")]
        public LegacyPluginInfo[] GetPluginInformation(string groupPassword)
        {
            // Group admins see the plugins of their own admin backup group; if none is assigned,
            // an exception naming their user type is thrown. Every other caller gets the
            // server-wide list.
            CallContext callingUser = Globals.CallContext;

            LegacyPluginInfo[] plugins;
            if (callingUser.GroupAdmin)
            {
                if (callingUser.AdminBackupGroup == null)
                {
                    throw new Exception(Garmevan.StoragePlatform.AccountServer.Properties.Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned.FormatWith(callingUser.TypeOfUser()));
                }

                _logger.Info("Retrieving Collection Group plug-in information");
                plugins = GroupManager.GetAdminGroupPluginInfo(callingUser.AdminBackupGroup.Value);
            }
            else
            {
                _logger.Info(Resources.Retrieving_AccountServer_plug_in_information);
                plugins = PluginManager.GetLegacyPluginInfo();
            }

            // filter out StorageMonitor plugin license for older agents
            try
            {
                // Plugin constant 75 is dropped when the caller's version is unknown or below
                // 16.0. Version 15.4 is filtered; 16.0 and 16.0.1 are not. Any error in this block
                // is logged and the unfiltered list is returned.
                Version version = Globals.CallContext.Request?.UserAgentInfo?.Version;
                if (version == null || version < new Version(16, 0))
                {
                    List<LegacyPluginInfo> l = plugins.ToList();
                    l.RemoveAll(l2 => l2.constant == 75);
                    plugins = l.ToArray();
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Error determining agent version number");
            }

            return plugins;
        }
        #endregion PLUGIN METHODS

        #region GROUP METHODS
        /// <summary>
        /// AddGroup and AddAdminGroup differ only in the fourth argument to AddBackupGroup, which
        /// AddAdminGroup sets to true.
        /// </summary>
        [XmlRpcMethod("service.AddGroup", Description = "Add a new Backup Group to the AccountServer")]
        public string AddGroup(string groupName, string createKey, string password)
        {
            GroupManager.AddBackupGroup(groupName, createKey, password);

            return "OK";
        }

        [XmlRpcMethod("service.AddAdminGroup", Description = "Add a new Backup Group to the AccountServer")]
        public string AddAdminGroup(string groupName, string createKey, string password)
        {
            GroupManager.AddBackupGroup(groupName, createKey, password, true);

            return "OK";
        }

        [XmlRpcMethod("service.AddGroupInfo", Description = "Add a backup group with settings")]
        public int AddGroupInfo(GroupInfo groupInfo, string groupPassword)
        {
            return GroupManager.AddGroupInfo(groupInfo, groupPassword);
        }

        /// <summary>
        /// Returns a list of backup groups on the AccountServer
        /// </summary>
        /// <returns>Array of backup group names</returns>
        [XmlRpcMethod("service.GetGroups", Description = "Returns a list of backup groups on the AccountServer")]
        public string[] GetGroups(string groupPassword)
        {
            _logger.Info(Resources.Retrieving_AccountServer_group_names);

            var callContext = Globals.CallContext;
            // A missing context, or one without a UserId, throws before any lookup.
            if (callContext == null || !callContext.UserId.HasValue)
            {
                throw new Exception("UserId has not been set on CallContext");
            }

            // The built-in "admin" account goes through the legacy lookup; every other user goes
            // through GetGroupsForUser with their own id.
            if (callContext.UserName.SameText("admin"))
            {
                return GroupManager.GetGroupsForUserLegacy(callContext.UserId.Value);
            }

            return GroupManager.GetGroupsForUser(callContext.UserId.Value);
        }

        /// <summary>
        /// Returns a list of backup groups for a specific administrator group on the AccountServer
        /// </summary>
        /// <returns>Array of backup group names</returns>
        [XmlRpcMethod("service.GetSubGroups", Description = "Returns a list of backup groups for a specific administrator group on the AccountServer")]
        public string[] GetSubGroups(string parentGroup, string groupPassword)
        {
            _logger.Info(Resources.Retrieving_AccountServer_group_names);

            int? groupId;

            var callContext = Globals.CallContext;
            if (callContext == null || !callContext.UserId.HasValue)
            {
                throw new Exception("UserId has not been set on CallContext");
            }

            // With an empty parent, the starting group depends on the caller. Admin starts at the
            // root group, and a group admin at their own admin backup group, which must be set.
            // Any other caller gets GetRootGroupsForUser returned directly.
            if (Strings.Formatting.IsNullOrEmpty(parentGroup))
            {
                if (callContext.Admin)
                {
                    groupId = LegacyMapper.RootGroupId;
                }
                else if (callContext.GroupAdmin)
                {
                    if (callContext.AdminBackupGroup == null)
                    {
                        throw new Exception(Garmevan.StoragePlatform.AccountServer.Properties.Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned.FormatWith(callContext.TypeOfUser()));
                    }

                    groupId = callContext.AdminBackupGroup.Value;
                }
                else
                {
                    // Get root group ids the business account has permission or implicit permission to
                    return GroupManager.GetRootGroupsForUser(callContext);
                }
            }
            else
            {
                _logger.Info(Resources.Retrieving_groups_for_collection_x, parentGroup);
                // A named parent is looked up by name. An unknown name gives a null id, and the
                // call then returns an empty array rather than an error.
                groupId = LegacyMapper.GetGroupId(parentGroup);
            }

            if (!groupId.HasValue)
            {
                return new string[0];
            }

            // Children of the chosen group are fetched with the caller's user id, not with the
            // role-based choice made above.
            return GroupManager.GetSubGroupsForUser(groupId.Value, callContext.UserId.Value);
        }

        /// <summary>
        /// Returns a list of backup groups on the AccountServer
        /// </summary>
        /// <returns>Array of backup group names</returns>
        [XmlRpcMethod("service.GetGroupsForUser", Description = "Returns a list of backup groups on the AccountServer")]
        public string[] GetGroupsForUser(string user)
        {
            _logger.Info(Resources.Retrieving_AccountServer_group_names);

            // Looks up the named user rather than the caller, so the result is that user's groups.
            int userId = AccessManager.GetUserId(user);
            return GroupManager.GetGroupsForUser(userId);
        }

        /// <summary>
        /// Returns a list of backup groups for a specific administrator group on the AccountServer
        /// </summary>
        /// <returns>Array of backup group names</returns>
        [XmlRpcMethod("service.GetSubGroupsForUser", Description = "Returns a list of backup groups for a specific administrator group on the AccountServer")]
        public string[] GetSubGroupsForUser(string parentGroup, string user)
        {
            _logger.Info(Resources.Retrieving_AccountServer_group_names);
            int? groupId;

            // Unlike GetSubGroups, an empty parent always means the root group, whatever the
            // caller's role. An unknown parent yields an empty array.
            if (Strings.Formatting.IsNullOrEmpty(parentGroup))
            {
                groupId = LegacyMapper.RootGroupId;
            }
            else
            {
                groupId = LegacyMapper.GetGroupId(parentGroup);
            }

            if (!groupId.HasValue)
            {
                return new string[0];
            }

            return GroupManager.GetSubGroupsForUser(groupId.Value, AccessManager.GetUserId(user));
        }

        /// <summary>
        /// Returns the settings for one or more groups
        /// </summary>
        /// <param name="groups">Names of one or more BackupGroups</param>
        /// <returns>Array of GroupInfo objects containing BackupGroup settings</returns>
        [XmlRpcMethod("service.GetGroupsSettings", Description = "Returns the settings for one or more groups")]
        public GroupInfo[] GetGroups(string[] groups)
        {
            // A null groups array throws in this log line, before any lookup.
            _logger.Info(Resources.Retrieving_settings_for_x, groups.Count().QuantStr(Resources.group));

            int[] groupIds = LegacyMapper.GetGroupIds(groups);
            return GroupManager.GetGroupInfo(groupIds);
        }

        /// <summary>
        /// Returns the settings for the groups below a parent group
        /// </summary>
        /// <param name="parentGroup">Name of the parent group</param>
        /// <returns>Array of <see cref="GroupInfo"/> objects containing BackupGroup settings</returns>
        [XmlRpcMethod("service.GetGroupsInfo", Description = "Returns the settings for one or more groups")]
        public GroupInfo[] GetGroupsInfo(string parentGroup)
        {
            _logger.Info(Resources.Retrieving_groups_for_collection_x, parentGroup.IsNullOrEmpty() ? "Root" : parentGroup);

            int? groupId;
            var callingUser = Globals.CallContext;
            // Only the literal single backslash selects the caller's top level. Admin and
            // ReadOnlyAdmin get the root, a group admin gets their own group, and any other caller
            // gets GetRootGroupsInfoForUser directly. Any other text, including an empty string,
            // is resolved by name, and an unknown name yields an empty array.
            if (parentGroup.Equals("\\"))
            {
                if (callingUser.Admin || callingUser.ReadOnlyAdmin)
                {
                    groupId = LegacyMapper.RootGroupId;
                }
                else if (callingUser.GroupAdmin)
                {
                    if (callingUser.AdminBackupGroup == null)
                    {
                        throw new Exception(Garmevan.StoragePlatform.AccountServer.Properties.Resources.The_authenticated__0__does_not_have_a_Backup_Group_assigned.FormatWith(callingUser.TypeOfUser()));
                    }

                    groupId = callingUser.AdminBackupGroup.Value;
                }
                else
                {
                    return GroupManager.GetRootGroupsInfoForUser(callingUser);
                }
            }
            else
            {
                groupId = LegacyMapper.GetGroupId(parentGroup);
            }

            if (!groupId.HasValue)
            {
                return new GroupInfo[0];
            }

            return GroupManager.GetGroupsInfoForUser(groupId.Value, callingUser);
        }

        /// <summary>
        /// Returns real-time status information for logged-in accounts
        /// </summary>
        /// <param name="firstCall">"true" on the first call</param>
        /// <returns>Array of Activity objects</returns>
        [XmlRpcMethod("service.GetUsersRealtime", Description = "Returns real-time status information for logged-in accounts")]
        public Activity[] GetAccountActivity(string firstCall)
        {
            // Only "true", in any case, sets the first-call flag; null or any other text means
            // false.
            return ActivityManager.GetLegacySSActivity(firstCall != null && firstCall.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes a group from the AccountServer
        /// </summary>
        /// <param name="groupName">Name of the backup group to remove</param>
        /// <returns>Indication of success or failure</returns>
        [XmlRpcMethod("service.RemoveGroup", Description = "Removes a group from the AccountServer")]
        public string RemoveGroup(string groupName)
        {
            // An unknown name throws instead of returning an error text.
            int? groupId = LegacyMapper.GetGroupId(groupName);

            if (groupId.HasValue)
            {
                GroupManager.DeleteGroup(groupId.Value);
                return "OK";
            }
            else
            {
                throw new Exception("The group you are trying to delete does not exist");
            }
        }

        /// <summary>
        /// Gets access permissions for one or more backup groups
        /// </summary>
        /// <param name="groupNames">Array of Backup Group names to lookup</param>
        /// <returns>Array of GroupPermission objects</returns>
        [XmlRpcMethod("service.GetBackupGroupsPermissions", Description = "Gets access permissions for one or more backup groups")]
        public GroupPermissions[] GetBackupGroupsPermissions(string[] groupNames)
        {
            _logger.Info(Resources.Retrieving_permissions_for_x, groupNames.Count().QuantStr(Resources.group));

            return GroupManager.GetGroupPermissions(groupNames);
        }


        /// <summary>
        /// Backs up the Database and Settings to a StorageServer
        /// </summary>
        /// <returns>Code indicating success or failure</returns>
        [XmlRpcMethod("service.BackupDatabase", Description = "Backs up the Database and Settings to a StorageServer")]
        public string BackupServerFiles()
        {
            // The backup is queued with both flags false, and OK is returned before it starts, so
            // the caller learns nothing about the outcome. The restore below runs inside the call
            // instead.
            ASConcurrentHelper.Queue(provider => provider.GetRequiredService<IASServerSyncHelper>().BackupServerFiles(false, false));

            return "OK";
        }

        [XmlRpcMethod("service.RestoreDatabase", Description = "Restores the Database and Settings from a StorageServer")]
        public string RestoreServerFiles()
        {
            ASRestoreHelper.RestoreDbFromStorageServer();

            return "OK";
        }

        [XmlRpcMethod("service.DownloadCRL", Description = "Downloads a CRL file")]
        public string DownloadCRL()
        {
            ASHouseKeeper.DownloadCrlFromLS();

            return "OK";
        }

        [XmlRpcMethod("service.TestSmtp", Description = "Tests Smtp settings")]
        public string TestSmtp()
        {
            SmtpHelper.TestSmtp();

            return "OK";
        }

        [XmlRpcMethod("service.MailReport", Description = "Emails a report")]
        public string MailReport(string reportName)
        {
            Dictionary<string, string> variables = new Dictionary<string, string>();

            // Only this report name, matched without regard to case, gets a ServerGuid variable
            // with the value "%". Every other report is mailed with an empty variable set.
            if (reportName.Equals("SmtpMirrorDoneReport", StringComparison.OrdinalIgnoreCase))
            {
                variables.Add("ServerGuid", "%");
            }

            ReportManager.MailNotification(Globals.CallContext, reportName, false, variables);

            return "OK";
        }

        [XmlRpcMethod("service.GetActivationURL", Description = "Get the URL on the license server to view and request SP licenses")]
        public string GetActivationURL()
        {
            return ASGlobals.WebAccessUrl;
        }

        [XmlRpcMethod("service.UpdateLicenseInfo", Description = "Force the AccountServer to connect to the License Server to update License and Certificate information")]
        public string UpdateLicenseInfo()
        {
            // Licence check-in is queued, so OK does not mean the check-in succeeded.
            ASConcurrentHelper.Queue(provider => provider.GetRequiredService<ILicenceManager>().CheckIn());

            return "OK";
        }

        [XmlRpcMethod("service.MoveUsers", Description = "Moves accounts from one StorageServer to another")]
        public string MoveAccountsToStorageServer(string fileServer, string[] userNames)
        {
            // The target server is wrapped in a ServerParam, the account names are turned into
            // account params by LegacyMapper, and the caller's name is passed along with the move.
            AccountManager.MoveAccountsToStorageServer(new ServerParam(fileServer), LegacyMapper.GetAccountParams(userNames), Globals.CallContext.UserName);

            return "OK";
        }

        [XmlRpcMethod("service.GetStartupMode", Description = "Gets the startup mode of the AccountServer")]
        public string GetStartupMode()
        {
            return (Globals.StartupMode).ConvertToString();
        }

        [XmlRpcMethod("service.GetAuditTrail", Description = "Gets audit trail information")]
        public AuditTrail[] GetAuditTrail(DateTime afterDate, string auditType)
        {
            // The type is matched without regard to case: "User" reads account audit entries,
            // "GROUP" reads group entries, and anything else throws the Invalid audit type error.
            if (auditType.ToLowerInvariant().Equals("user"))
            {
                return AccountManager.GetAuditTrail(afterDate);
            }

            if (auditType.ToLowerInvariant().Equals("group"))
            {
                return GroupManager.GetAuditTrail(afterDate);
            }

            throw new Exception(Resources.Invalid_audit_type_x.FormatWith(auditType));
        }

        [XmlRpcMethod("service.GetSEBackupAnalysis", Description = "Gets audit trail information")]
        public BackupAnalysis[] GetBackupAnalysis()
        {
            return AccountManager.GetBackupAnalysis();
        }

        [XmlRpcMethod("service.GetUserDataList", Description = "Retrieves all account information for users on this AccountServer")]
        public AccountInfo[] GetUserDataList()
        {
            // The unpaged call asks for page 1 at the configured XmlRpcPageSize, so when there are
            // more accounts it returns only the first page.
            return AccountManager.GetUserDataList(1, ASGlobals.Settings.XmlRpcPageSize);
        }

        [XmlRpcMethod("service.GetUserDataListPaged", Description = "Retrieves paged account information for users on this AccountServer")]
        public AccountInfo[] GetUserDataListPaged(int pageIndex, int pageSize)
        {
            return AccountManager.GetUserDataList(pageIndex, pageSize);
        }

        [XmlRpcMethod("service.StopTasks", Description = "Aborts an active task for a specific account")]
        public string StopTasks(int activityType, string accountGuid, bool removeFromQueue)
        {
            // Any int is accepted by the enum cast. The log shows the full account name when a
            // GUID is given and the raw value otherwise. The cancel runs in both cases, with the
            // GUID exactly as given.
            ActivityType ActType = (ActivityType)activityType;

            if (!accountGuid.IsNullOrEmpty())
            {
                _logger.Info("Cancelling {0} for account {1}", ActType.GetDescription(), LegacyMapper.GetFullAccountName(accountGuid));
            }
            else
            {
                _logger.Info("Cancelling {0} for account {1}", ActType.GetDescription(), accountGuid);
            }

            ActivityManager.CancelActivityItem(accountGuid, ActType);

            return "OK";
        }

        [XmlRpcMethod("service.StartTasks", Description = "Starts a new or queued task for a specific account")]
        public string StartTasks(string taskFile, string taskParams)
        {
            // Only ".QueueTask" files, with the suffix matched without regard to case, are
            // inspected here, and of those only the ones whose Task parameter is ConvertData.
            // Everything else, and every convert task that passes the check, goes straight to the
            // generic StartTasks for AccountServerTasks.
            if (taskFile != null && taskFile.EndsWith(".QueueTask", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(taskParams))
                {
                    throw new ApplicationException("No task parameters provided for convert data task");
                }

                var nameValues = taskParams.ToNameValueList();
                nameValues.TryGetValue("Task", out string task);
                if (Strings.Comparison.SameText(task, "ConvertData"))
                {
                    var conversionArg = ConversionCheckType.None;
                    nameValues.TryGetValue("ConversionCheck", out string strConversionCheck);
                    // A missing or blank ConversionCheck stays None, and one that ToEnum cannot
                    // parse is logged and also becomes None. Only None triggers the verification
                    // below, so a request naming any other check type is passed on without it.
                    if (!string.IsNullOrWhiteSpace(strConversionCheck))
                    {
                        try
                        {
                            conversionArg = strConversionCheck.ToEnum<ConversionCheckType>(true);
                        }
                        catch (Exception)
                        {
                            _logger.Debug("Invalid conversion check type argument passed '" + strConversionCheck + "'");
                            conversionArg = ConversionCheckType.None;
                        }
                    }

                    if (conversionArg == ConversionCheckType.None)
                    {
                        // Verification needs an AccountGuid parameter; without one the task is
                        // refused before any update check.
                        nameValues.TryGetValue("AccountGuid", out string accountGuid);
                        if (string.IsNullOrWhiteSpace(accountGuid))
                        {
                            throw new ApplicationException("Could not find AccountGuid parameter for convert data task");
                        }

                        var conversionVerification = UpdateManagerGen1.VerifySeToEseConversion(accountGuid, out List<ClientUpdate> updates, false);
                        // When conversion is refused with reasons, they are listed one per line:
                        // reasons ["A", "B"] give "Unable to convert Backup Account.\r\n\r\n-
                        // A\r\n- B". When it is refused with no reasons, a warning is logged and a
                        // generic error is thrown. In both cases the task is not started.
                        if (!conversionVerification.IsAllowed)
                        {
                            if (conversionVerification.NotAllowedReasons?.Any() == true)
                            {
                                throw new ApplicationException("Unable to convert Backup Account.\r\n\r\n- " + string.Join("\r\n- ", conversionVerification.NotAllowedReasons));
                            }

                            _logger.Warn("Unable to send ESE client updates");
                            throw new ApplicationException("We could not determine whether the Account can be converted");
                        }
                    }
                }
            }

            return StartTasks<AccountServerTasks>(taskFile, taskParams);
        }
        #endregion

        #region Admin Methods

        [XmlRpcMethod("group.GetRights", Description = "Retrieves the logged in user's rights for this group")]
        public AccessUserBackupGroupRights GetRights(string groupName, string groupPasswordword)
        {
            // Admin gets allowedall without any lookup. For a known group, a group admin gets a
            // single yes/no from HasAccessUserRightsInBackupGroup, and any other user gets the
            // detailed per-group rights. An unknown group name gives allowedall false.
            CallContext callContext = Globals.CallContext;

            if (callContext.Admin)
            {
                return new AccessUserBackupGroupRights() { allowedall = true };
            }

            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                if (callContext.GroupAdmin)
                {
                    return new AccessUserBackupGroupRights() { allowedall = AccessManager.HasAccessUserRightsInBackupGroup(groupId.Value, callContext.UserName) };
                }

                return AccessManager.GetAccessUserBackupGroupRights(groupId.Value, callContext.UserName);
            }

            return new AccessUserBackupGroupRights() { allowedall = false };
        }

        [XmlRpcMethod("group.GetUserDataList", Description = "View all Backup Account information for users in Backup Group(s)")]
        public AccountInfo[] GetUserDataList(string groupName, string userName, string groupPassword)
        {
            // An empty or null group name passes a null group id, so no group filter is applied at
            // this layer; a non-empty name is resolved with GetValidGroupId. Then the first page
            // is requested at the configured size.
            int? groupId = string.IsNullOrEmpty(groupName) ? null : LegacyMapper.GetValidGroupId(groupName);
            return AccountManager.GetUserDataList(groupId, userName, 1, ASGlobals.Settings.XmlRpcPageSize);
        }

        [XmlRpcMethod("group.GetUserDataListPaged", Description = "View all Backup Account information for users in Backup Group(s)")]
        public AccountInfo[] GetUserDataList(string groupName, string userName, int pageIndex, int pageSize)
        {
            int? groupId = string.IsNullOrEmpty(groupName) ? null : LegacyMapper.GetValidGroupId(groupName);
            return AccountManager.GetUserDataList(groupId, userName, pageIndex, pageSize);
        }

        [XmlRpcMethod("group.UpdateAccountNote", Description = "Update BackupAccount notes")]
        public string UpdateAccountNote(string groupName, string accountGuid, string notes)
        {
            AccountManager.UpdateNote(accountGuid, notes);

            return "OK";
        }


        [XmlRpcMethod("group.GetFreeSpace", Description = "View total amount of free space for an Admin Group in GB")]
        public int GetFreeSpace(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            // The cast narrows the free space to int; a fractional value such as 12.9 would become
            // 12.
            return (int)GroupManager.GetFreeSpaceGB(groupId);
        }

        [XmlRpcMethod("group.SetMaximumSpace", Description = "Set the storage limit for Backup Group(s)")]
        public string SetMaximumSpace(string groupName, int size, string groupPassword)
        {
            // Errors are not raised to the caller. The exception message is returned as the result
            // string, so callers have to compare the result with "OK" to detect success.
            try
            {
                int groupId = LegacyMapper.GetValidGroupId(groupName);
                GroupManager.SetMaximumSpace(groupId, size);
            }
            catch (Exception exc)
            {
                return exc.Message;
            }

            return "OK";
        }

        [XmlRpcMethod("group.GetAvailableSpace", Description = "View available space for Backup Group(s)")]
        public int GetAvailableSpace(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return GroupManager.GetTotalGroupAllocGB(groupId);
        }

        [XmlRpcMethod("group.SetDefaultAccountSize", Description = "Set default Backup Account size at Backup Group-level")]
        public string SetDefaultAccountSize(string groupName, int size, string groupPassword)
        {
            // Same error-as-text pattern as SetMaximumSpace: any failure comes back as its message
            // instead of OK.
            try
            {
                int groupId = LegacyMapper.GetValidGroupId(groupName);
                GroupManager.SetDefaultAccountSize(groupId, size);
            }
            catch (Exception exc)
            {
                return exc.Message;
            }

            return "OK";
        }

        [XmlRpcMethod("group.GetSettings", Description = "Access Backup Group(s)' Configuration options and settings")]
        public GroupInfo GetSettings(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return GroupManager.GetSettings(groupId);
        }

        [XmlRpcMethod("group.GetPluginInformation", Description = "View all the plug-in data for Backup Group(s)")]
        public LegacyPluginInfo[] GetPluginInformation(string groupName, string groupPassword)
        {
            LegacyPluginInfo[] plugins;
            // The root group name, matched without regard to case, returns the server-wide plugin
            // list. Otherwise admin groups answer with GetAdminGroupPluginInfo and ordinary groups
            // with GetPluginInformation. Unlike service.GetPluginInformation, the version filter
            // below has no try/catch, so an error there fails the call.
            if (groupName.Equals(ASGlobals.ROOT_GROUP_NAME, StringComparison.OrdinalIgnoreCase))
            {
                plugins = PluginManager.GetLegacyPluginInfo();
            }
            else
            {
                int groupId = LegacyMapper.GetValidGroupId(groupName);

                if (GroupManager.IsAdminGroup(groupId))
                {
                    plugins = GroupManager.GetAdminGroupPluginInfo(groupId);
                }
                else
                {
                    plugins = GroupManager.GetPluginInformation(groupId);
                }
            }

            // filter out StorageMonitor plugin license for older agents
            Version version = Globals.CallContext.Request?.UserAgentInfo?.Version;

            // Same rule as the service call: an unknown version or one below 16.0 drops constant
            // 75.
            if (version == null || version < new Version(16, 0))
            {
                var l = plugins.ToList();
                l.RemoveAll(l2 => l2.constant == 75);
                plugins = l.ToArray();
            }

            return plugins;
        }

        [XmlRpcMethod("group.DeleteUser", Description = "Removes an account from the AccountServer")]
        public string DeleteUser(string groupName, string accountName, string groupPassword)
        {
            // Any exception, whether from the lookup or from DeleteAccount itself, is reported as
            // the account not existing. It comes back as a string result rather than a fault.
            try
            {
                string guid = LegacyMapper.GetAccountGuid(groupName, accountName);
                AccountManager.DeleteAccount(guid);
                return "OK";
            }
            catch (Exception)
            {
                return string.Format("Account {0} in group {1} does not exist", accountName, groupName);
            }
        }

        [XmlRpcMethod("group.DeleteUsers", Description = "Delete Backup Accounts from AccountServer")]
        public string DeleteUsers(string groupName, string[] accountNames, string groupPassword, int? hoursOnSS, int? hoursOnMS)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            // Deletion goes by group id and account names. The false flag and the optional hour
            // values are passed through unchanged, and a null hour value stays null.
            AccountManager.DeleteAccounts(groupId, accountNames, false, hoursOnSS, hoursOnMS);

            return "OK";
        }

        [XmlRpcMethod("group.UpdateSettings", Description = "Update Backup Group(s) settings", DbExceptionLogLevel = "debug")]
        public string UpdateGroupInfo(string groupName, GroupInfo groupInfo, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.SetGroupInfo(groupId, groupInfo);

            return "OK";
        }

        [XmlRpcMethod("group.RemovePlugins", Description = "Delete plug-ins from Backup Group(s)")]
        public string RemovePlugins(string groupName, int PluginNr, int Quantity, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.RemovePlugins(groupId, PluginManager.GetPluginId(PluginNr), Quantity);
            /* remove server monitors (1709 - autoedge) when DL (AE pro) or FE/LE licences are removed. */
            if (PluginNr == 69 || PluginNr == 70)
            {
                // For plugin 69 the query reads the group's allocation row for 70, and for 70 the
                // row for 69. If that partner row is missing or its Allocated is 0, the same
                // Quantity of plugin 75 is removed as well. Removing 5 of plugin 69 from a group
                // with no 70 also removes 5 of plugin 75; a group still holding 70 keeps its 75.
                var pga = new Select().From(PluginGroupAllocation.Schema).Where(PluginGroupAllocation.Columns.GroupId).IsEqualTo(groupId).And(PluginGroupAllocation.Columns.LicenceNr).IsEqualTo(PluginNr == 69 ? 70 : 69).ExecuteSingle<PluginGroupAllocation>();
                /* only remove if none are remaining */
                if (pga == null || pga.Allocated == 0)
                {
                    GroupManager.RemovePlugins(groupId, PluginManager.GetPluginId(75), Quantity);
                }
            }

            return "OK";
        }

        [XmlRpcMethod("group.AddPlugins", Description = "Add a plug-in to Backup Group(s)")]
        public string AddPlugins(string groupName, int pluginNr, int quantity, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.AddPlugins(groupId, PluginManager.GetPluginId(pluginNr), quantity);

            /* Add server monitors (1709 - autoedge) when DL (AE pro) or FE/LE licences are added. */
            if (pluginNr == 69 || pluginNr == 70)
            {
                // Adding 69 or 70 always adds the same quantity of plugin 75: adding 3 of 70 adds
                // 3 of 75, without checking what the group already holds.
                GroupManager.AddPlugins(groupId, PluginManager.GetPluginId(75), quantity);
            }

            return "OK";
        }

        #region Admin rights on groups

        [XmlRpcMethod("service.ModifyPermissionsForBackupGroups", Description = "Adds,edits and deletes access permissions(s) for backup group(s)")]
        public string ModifyPermissionsForBackupGroups(string[] groupNames, Permission2[] permissions)
        {
            // All names are resolved to ids first, and the changes are then applied to every group
            // in one ModifyPermissions call.
            int[] groupIds = LegacyMapper.GetGroupIds(groupNames);
            GroupManager.ModifyPermissions(groupIds, permissions);

            return "OK";
        }

        [XmlRpcMethod("group.UploadCertificate", Description = "Upload Group Certificates")]
        public void UploadGroupCertificate(string groupName, byte[] cert, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.SetGroupCertificate(groupId, cert, true);
        }

        [XmlRpcMethod("group.UploadSearchCertificate", Description = "Upload Group Search Certificates")]
        public void UploadSearchCertificate(string groupName, byte[] cert, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.SetSearchCertificate(groupId, cert);
        }

        [XmlRpcMethod("group.DeleteCertificate", Description = "Delete Group Certificates and all Account keys")]
        public void DeleteGroupCertificate(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.RemoveGroupCertificate(groupId);
        }

        [XmlRpcMethod("group.GetUsersKeys", Description = "Get Backup Account keys for Backup Group(s)")]
        public NameKeys[] GetUsersKeys(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return GroupManager.GetAccountKeys(groupId);
        }

        [XmlRpcMethod("group.GetUsers", Description = "Retrieve a list of Backup Accounts in Backup Group(s)")]
        public string[] GetUsers(string groupName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return GroupManager.GetAccountNames(groupId);
        }

        [XmlRpcMethod("group.RenameAccount", Description = "Rename Backup Account(s)")]
        public void RenameAccount(string accountGuid, string newName, string groupPassword)
        {
            // The new name is trimmed first, so "  Sales  " becomes "Sales"; a null name throws.
            AccountManager.RenameAccount(accountGuid, newName.Trim());
        }

        [XmlRpcMethod("group.RenameGroup", Description = "Rename Backup Group", DbExceptionLogLevel = "debug")]
        public void RenameGroup(string groupName, string newName, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            // Trimmed as in RenameAccount, after the group has been resolved.
            GroupManager.RenameGroup(groupId, newName.Trim());
        }

        [XmlRpcMethod("group.MoveGroup", Description = "Move Backup Group(s) between Collections", DbExceptionLogLevel = "debug")]
        public string MoveGroup(string groupName, string adminGroup)
        {
            // The root name, in any case, is rewritten to a single backslash before lookup, so
            // GetValidGroupId receives the backslash form for the root target.
            if (adminGroup.Equals(ASGlobals.ROOT_GROUP_NAME, StringComparison.OrdinalIgnoreCase))
            {
                adminGroup = "\\";
            }

            int groupId = LegacyMapper.GetValidGroupId(groupName);
            int newAdminGroupId = LegacyMapper.GetValidGroupId(adminGroup);
            GroupManager.MoveGroup(groupId, newAdminGroupId);

            return "OK";
        }

        [XmlRpcMethod("service.MoveUsersToGroup", Description = "Moves accounts from one group to another")]
        public MoveToGroupMessages[] MoveAccountsToGroup(string groupName, string newGroupName, string[] userNames)
        {
            // service.MoveUsersToGroup always passes false for moving licences;
            // service.MoveUsersToGroupWithPlugins lets the caller choose.
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            int newGroupId = LegacyMapper.GetValidGroupId(newGroupName);
            return GroupManager.MoveAccountsToGroup(groupId, newGroupId, userNames, false);
        }

        [XmlRpcMethod("service.MoveUsersToGroupWithPlugins", Description = "Moves accounts from one group to another including licences")]
        public MoveToGroupMessages[] MoveAccountsToGroup(string groupName, string newGroupName, string[] userNames, bool moveLicences)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            int newGroupId = LegacyMapper.GetValidGroupId(newGroupName);
            return GroupManager.MoveAccountsToGroup(groupId, newGroupId, userNames, moveLicences);
        }

        [XmlRpcMethod("group.SetMaximumUsers", Description = "Convenience method to set the maximum accounts for the group")]
        public string SetMaximumAccounts(string groupName, int maxAccounts, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.SetMaximumAccounts(groupId, maxAccounts);

            return "OK";
        }

        [XmlRpcMethod("group.SetEnableDisable", Description = "Enable or disable a Backup Group(s)")]
        public string SetEnableDisable(string groupName, bool enable, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            GroupManager.SetEnableDisable(groupId, enable);

            return "OK";
        }

        [XmlRpcMethod("group.CheckUsers", Description = "Check if one or more Backup Accounts exist on AccountServer")]
        public string[] CheckAccounts(string groupName, string[] userNames, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return AccountManager.CheckAccounts(groupId, userNames);
        }

        [XmlRpcMethod("group.GetUsersStorageDetails", Description = "Retrieve UserSettings for the list of Backup Accounts")]
        public AccountStorageDetails[] GetUsersStorageDetails(string groupName, string[] userNames, string groupPassword)
        {
            int groupId = LegacyMapper.GetValidGroupId(groupName);
            return AccountManager.GetAccountStorageDetails(groupId, userNames);
        }

        [XmlRpcMethod("group.CanConvertAccount", Description = "Check if account can be converted to a later data format")]
        public ConversionVerification CanConvertAccount(string groupName, string accountGuid)
        {
            LegacyMapper.GetValidGroupId(groupName);
            // The result depends on the account GUID alone; the group name only goes through
            // GetValidGroupId.
            return UpdateManagerGen1.VerifySeToEseConversion(accountGuid, out List<ClientUpdate> updates, false);
        }

        [XmlRpcMethod("group.CreateUser", Description = "Creates a new backup account")]
        public string CreateAccountLegacy(string groupName, string userName, string userPass, string userKey, int limit, string Password)
        {
            // check for account name validity
            if (userName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
            {
                throw new Exception(Resources.Account_name_contains_an_invalid_character_the_following_character_is_not_allowed_x + Path.GetInvalidFileNameChars().ToCSV());
            }

            // After the character check above, the remaining rules run in order: a name of at
            // least 3 characters, a key of at least 8, and a password of at least 4. The first
            // failure throws with its resource message. "Sales/01" already fails the character
            // check, because "/" is in GetInvalidFileNameChars on every platform.
            if (userName.Length < 3)
            {
                throw new Exception(Resources.Account_name_must_be_at_least_3_characters);
            }

            if (userKey.Length < 8)
            {
                throw new Exception(Resources.Key_must_be_at_least_8_characters);
            }

            if (userPass.Length < 4)
            {
                throw new Exception(Resources.Password_must_be_at_least_4_characters);
            }

            // The request always uses type 0, the server's AdminPass as group key, and a single
            // plugin numbered 0 named DL. The key is sent as UTF-8 bytes.
            ClientRequest clientRequest = new ClientRequest
            {
                AccountName = userName,
                GroupName = groupName,
                Password = userPass,
                UserKey = userKey.ToUtf8(),
                Limit = limit,
                Type = 0,
                GroupKey = ASGlobals.Settings.AdminPass,
                Plugins = new List<ClientPlugin>(1) { new ClientPlugin { Nr = 0, Name = "DL", Description = "Desktop and Laptop", Version = new Version() } }
            };

            var result = ClientRequestHelper.CreateAccount(clientRequest);
            // The response is the description of the result code. On failure it is logged and
            // returned; on success the account settings are pushed to the storage server and the
            // same description is returned.
            string response = result.code.GetDescription();
            if (result.code != SPResponseCode.SUCCESS)
            {
                _logger.Warn(Resources.Unable_to_create_account_x_e, response);
            }
            else
            {
                IBackupAccount backupAccount = result.account;

                // clientRequest.AccountGuid is not set in the initializer above, so this lookup
                // relies on the value present after CreateAccount returns.
                ClientRequestHelper.UpdateAccountSettingsOnSS(clientRequest, BackupAccountHelper.GetAccountInfo(clientRequest.AccountGuid), ref backupAccount);
            }

            return response;
        }

        [XmlRpcMethod("group.CreateAccount", Description = "Creates a new backup account and returns the account GUID on success")]
        public string CreateAccount(string groupName, string userName, string userPass, string userKey, int limit, string Password)
        {
            // check for account name validity
            if (userName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
            {
                // Same validation and request as group.CreateUser. The only difference is the
                // success result: the new account's GUID instead of the code description.
                throw new Exception(Resources.Account_name_contains_an_invalid_character_the_following_character_is_not_allowed_x + Path.GetInvalidFileNameChars().ToCSV());
            }

            if (userName.Length < 3)
            {
                throw new Exception(Resources.Account_name_must_be_at_least_3_characters);
            }

            if (userKey.Length < 8)
            {
                throw new Exception(Resources.Key_must_be_at_least_8_characters);
            }

            if (userPass.Length < 4)
            {
                throw new Exception(Resources.Password_must_be_at_least_4_characters);
            }

            ClientRequest clientRequest = new ClientRequest
            {
                AccountName = userName,
                GroupName = groupName,
                Password = userPass,
                UserKey = userKey.ToUtf8(),
                Limit = limit,
                Type = 0,
                GroupKey = ASGlobals.Settings.AdminPass,
                Plugins = new List<ClientPlugin>(1) { new ClientPlugin { Nr = 0, Name = "DL", Description = "Desktop and Laptop", Version = new Version() } }
            };

            var result = ClientRequestHelper.CreateAccount(clientRequest);
            string response = result.code.GetDescription();
            if (result.code == SPResponseCode.SUCCESS)
            {
                IBackupAccount backupAccount = result.account;

                ClientRequestHelper.UpdateAccountSettingsOnSS(clientRequest, BackupAccountHelper.GetAccountInfo(clientRequest.AccountGuid), ref backupAccount);

                response = result.account.Guid;
            }
            else
            {
                _logger.Warn(Resources.Unable_to_create_account_x_e, response);
            }

            return response;
        }

        [XmlRpcMethod("group.IsUserPassword", Description = "Check if the backup account password match")]
        public bool IsUserPassword(string groupName, string userName, string userPass, string Password)
        {
            // An unknown group throws Group_x_does_not_exist. UpdateUsersLimit, UpdateUsersType,
            // both GetUsersSettings overloads, GetUserSettings and AddRemovePluginsForAccounts
            // follow the same pattern.
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.IsUserPassword(groupId.Value, userName, userPass);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.UpdateUsersLimit", Description = "Reset Backup Account limit(s)")]
        public ErrorMessages[] UpdateUsersLimit(string groupName, string[] userNames, int newLimit, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.UpdateUsersLimit(groupId.Value, userNames, newLimit);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.UpdateUsersType", Description = "Set Backup Account type to Evaluation/Registered")]
        public ErrorMessages[] UpdateUsersType(string groupName, string[] usernames, bool registered, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.UpdateUsersType(groupId.Value, usernames, registered);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.UpdateUsersEnabled", Description = "Enable or disable Backup Account(s)")]
        public string UpdateUsersEnabled(string groupName, string[] usernames, bool enabled, string Password)
        {
            // An unknown group name is not reported: nothing is changed and OK is still returned,
            // as in OverrideUserPassword and UpdateUsersSSIP. The enabled flag is passed to
            // SetAccountEnabled twice.
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                AccountManager.SetAccountEnabled(groupId.Value, usernames, enabled, enabled);
            }

            return "OK";
        }

        [XmlRpcMethod("group.UpdateUserSettings", Description = "Updates all the fields on the Account with the fields in the settings object")]
        public string UpdateUserSettings(string groupName, string username, XmlRpcStruct settings, string Password)
        {
            // The account is found by group and user name, and the struct is handed on as
            // received.
            AccountManager.UpdateUserSettings(LegacyMapper.GetAccountId(groupName, username), settings);

            return "OK";
        }

        [XmlRpcMethod("group.OverrideUserPassword", Description = "Override Backup Account password with a new password")]
        public string OverrideUserPassword(string groupName, string userName, string newPassword, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                AccountManager.OverrideUserPassword(groupId.Value, userName, newPassword);
            }

            return "OK";
        }

        [XmlRpcMethod("service.UpdateUsersFSIP", Description = "Sets the StorageServer IP-address and Port used to store account data")]
        public string UpdateUsersSSIP(string groupName, string[] userNames, string fileServerIPandPort)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                AccountManager.UpdateUsersSSIP(groupId.Value, userNames, fileServerIPandPort);
            }

            return "OK";
        }

        [XmlRpcMethod("group.GetUsersSettingsOnFS", Description = "Get settings stored on the StorageServers for all Backup Accounts connecting to it")]
        public LegacyAccountSettings[] GetUsersSettings(string groupName, string[] userNames, string[] fields, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.GetUsersSettings(groupId.Value, userNames, fields);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.UpdateUsersSettingsOnFS", Description = "Update all StorageServer settings with user settings")]
        public string UpdateUsersSettings(string groupName, string[] userNames, LegacyAccountSettings settings, string Password)
        {
            // Here an unknown group is returned as a message string instead of being thrown.
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                AccountManager.UpdateUsersSettings(groupId.Value, userNames, settings);
                return "OK";
            }

            return string.Format(Resources.Group_x_does_not_exist, groupName);
        }

        [XmlRpcMethod("group.GetUserSettings", Description = "Retrieves the UserSettings object for this account")]
        public AccountSettings GetUserSettings(string groupName, string userName, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.GetUserSettings(groupId.Value, userName);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.GetUsersSettings", Description = "Retrieve an array of UserSettings for Backup Accounts")]
        public AccountSettingsEx[] GetUsersSettings(string groupName, string[] userNames, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return AccountManager.GetUserSettingsEx(groupId.Value, userNames);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        [XmlRpcMethod("group.AddRemovePluginsForUsers", Description = "Adds and removes plugins for accounts")]
        public AccountPluginAllocationError[] AddRemovePluginsForAccounts(string groupName, AccountPluginAllocation[] plugins, string Password)
        {
            int? groupId = LegacyMapper.GetGroupId(groupName);
            if (groupId != null)
            {
                return PluginManager.AllocatePluginsToAccounts(groupId.Value, plugins);
            }

            throw new Exception(string.Format(Resources.Group_x_does_not_exist, groupName));
        }

        #endregion

        #region Admin

        [XmlRpcMethod("service.GetUserAccess", Description = "Retrieves users with access to the Storage Platform")]
        public UserAccessInfo[] GetUserAccess()
        {
            var callContext = Globals.CallContext;

            return AccessManager.GetUserAccess(callContext);
        }

        [XmlRpcMethod("service.GetClassicUserAccess", Description = "Retrieves Classic users with access to the Storage Platform")]
        public UserAccessInfo[] GetClassicUserAccess()
        {
            return AccessManager.GetUserAccess(Globals.CallContext, UserTypes.Classic);
        }
        [XmlRpcMethod("service.GetTenantUserAccess", Description = "Retrieves Tenant users with access to the Storage Platform")]
        public UserAccessInfo[] GetTenantUserAccess()
        {
            return AccessManager.GetUserAccess(Globals.CallContext, UserTypes.Tenant);
        }

        [XmlRpcMethod("service.AddUserAccess", Description = "Adds a new user access to the Storage Platform")]
        public string AddUserAccess(string userName, string fullName, string description, string password, bool admin, bool tenantOwner)
        {
            // The long AddUserAccess overload is called with null or false for every option beyond
            // admin and tenantOwner. AddUserAccess2 adds only the admin group, and AddUserAccess3
            // takes all options in one struct.
            AccessManager.AddUserAccess(Globals.CallContext, userName, fullName, description, password, admin, tenantOwner, null, false, null, false, null, null);

            return "OK";
        }

        [XmlRpcMethod("service.AddUserAccess2", Description = "Adds a new user access to the Storage Platform")]
        public string AddUserAccess2(string userName, string fullName, string description, string password, bool admin, bool tenantOwner, string adminGroup)
        {
            AccessManager.AddUserAccess(Globals.CallContext, userName, fullName, description, password, admin, tenantOwner, adminGroup);

            return "OK";
        }

        [XmlRpcMethod("service.AddUserAccess3", Description = "Adds a new user access to the Storage Platform")]
        public string AddUserAccess3(string userName, CreateUserAccessInfo userAccessInfo)
        {
            AccessManager.AddUserAccess(Globals.CallContext, userName, userAccessInfo);

            return "OK";
        }

        [XmlRpcMethod("service.ChangePassword", Description = "Change a access user password")]
        public string ChangePassword(string newPassword)
        {
            CallContext callContext = Globals.CallContext;

            // The built-in "admin" name, in any case, cannot change its password through this
            // call. For every other caller the user is taken from the call context, not from an
            // argument.
            if (callContext.UserName.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(Resources.The_admin_user_may_not_change_his_password_like_this);
            }

            AccessManager.ChangePassword(callContext, newPassword);

            return "OK";
        }

        [XmlRpcMethod("service.EditUserAccess", Description = "Edit an access user")]
        public string EditUserAccess(string userName, UserAccessInfo userAccessInfo)
        {
            // EditUserAccess is asynchronous. GetAwaiter().GetResult() blocks until it finishes
            // and rethrows its exception directly, not wrapped in an AggregateException.
            AccessManager.EditUserAccess(Globals.CallContext, userName, userAccessInfo).GetAwaiter().GetResult();

            return "OK";
        }

        [XmlRpcMethod("service.UpdateUserAccessBrands", Description = "Add or remove brands for an access user")]
        public string UpdateAccessUserBrands(string userName, string[] brandIds)
        {
            // A null brand list is treated as empty before the update.
            if (brandIds == null)
            {
                brandIds = new string[0];
            }

            AccessManager.UpdateAccessUserBrands(userName, brandIds);

            return "OK";
        }

        [XmlRpcMethod("service.AddUsersToGroupsAccess", Description = "Add user(s) to access group(s)")]
        public string AddUsersToGroupsAccess(string[] users, string[] groups)
        {
            // Both lists must be non-empty. One user may join many groups, or many users may join
            // one group. ["u1"] with ["g1","g2"] adds two groups to u1, and ["u1","u2"] with
            // ["g1"] adds both users to g1. ["u1","u2"] with ["g1","g2"] is rejected with the
            // group count in the message. A one-by-one call takes the first branch.
            if (users.Length == 0)
            {
                throw new ArgumentException("At least one user is required");
            }

            if (groups.Length == 0)
            {
                throw new ArgumentException("At least one group is required");
            }

            var callContext = Globals.CallContext;

            if (users.Length == 1)
            {
                AccessManager.AddGroupsToUserAccess(callContext, users[0], groups);
            }
            else if (groups.Length == 1)
            {
                AccessManager.AddUsersToGroupAccess(callContext, groups[0], users);
            }
            else
            {
                throw new ArgumentException($"Number of groups ({groups.Length}) should be exactly 1 when adding multiple users");
            }

            return "OK";
        }

        [XmlRpcMethod("service.RemoveUsersFromGroupsAccess", Description = "Remove user(s) from access group(s)")]
        public string RemovUsersFromGroupsAccess(string[] users, string[] groups)
        {
            AccessManager.RemoveUsersFromGroupsAccess(users, groups);

            return "OK";
        }

        [XmlRpcMethod("service.RemoveUserAccess", Description = "Removes an access user")]
        public string RemoveUserAccess(string userName)
        {
            AccessManager.RemoveUserAccess(Globals.CallContext, userName);

            return "OK";
        }

        [XmlRpcMethod("service.GetGroupAccess", Description = "Retrieves groups with access to the Storage Platform")]
        public GroupAccessInfo[] GetGroupAccess()
        {
            string userName = string.Empty;
            CallContext callContext = Globals.CallContext;
            // Admins pass an empty user name to GetGroupAccess; any other caller passes their own
            // name. GetRoleAccess below uses the same rule.
            if (!callContext.Admin)
            {
                userName = callContext.UserName;
            }

            return AccessManager.GetGroupAccess(userName);
        }

        [XmlRpcMethod("service.EditGroupAccess", Description = "Edits a access group")]
        public string EditGroupAccess(string groupName, GroupAccessInfo nameValues)
        {
            AccessManager.EditGroupAccess(Globals.CallContext, groupName, nameValues);

            return "OK";
        }

        [XmlRpcMethod("service.AddGroupAccess", Description = "Adds a new access group")]
        public string AddGroupAccess(string groupName, string description)
        {
            AccessManager.AddGroupAccess(Globals.CallContext, groupName, description);

            return "OK";
        }

        [XmlRpcMethod("service.RemoveGroupAccess", Description = "Remove an access group")]
        public string RemoveGroupAccess(string groupName)
        {
            AccessManager.RemoveGroupAccess(Globals.CallContext, groupName);

            return "OK";
        }

        [XmlRpcMethod("service.AddRoleAccess", Description = "Adds a new access role")]
        public string AddRoleAccess(string roleName, string description)
        {
            AccessManager.AddRoleAccess(Globals.CallContext, roleName, description);

            return "OK";
        }

        [XmlRpcMethod("service.EditRoleAccess", Description = "Edits an access role")]
        public string EditRoleAccess(string roleName, RoleAccessInfo roleInfo)
        {
            AccessManager.EditRoleAccess(Globals.CallContext, roleName, roleInfo);

            return "OK";
        }

        [XmlRpcMethod("service.GetRoleAccess", Description = "Retrieves access roles")]
        public RoleAccessInfo2[] GetRoleAccess()
        {
            string userName = string.Empty;
            var callContext = Globals.CallContext;
            if (!callContext.Admin)
            {
                userName = callContext.UserName;
            }

            return AccessManager.GetRoleAccess(userName);
        }

        [XmlRpcMethod("service.AddRightsToRoleAccess", Description = "Adds rights to a role")]
        public string AddRightsToRoleAccess(string[] rights, string roleName)
        {
            AccessManager.AddRightsToRoleAccess(Globals.CallContext, roleName, rights);

            return "OK";
        }

        [XmlRpcMethod("service.RemoveRightsFromRoleAccess", Description = "Remove rights from a role")]
        public string RemoveRightsFromRoleAccess(string[] rights, string roleName)
        {
            AccessManager.RemoveRightsFromRoleAccess(Globals.CallContext, roleName, rights);

            return "OK";
        }

        [XmlRpcMethod("service.RemoveRoleAccess", Description = "Remove an access role")]
        public string RemoveRoleAccess(string roleName)
        {
            AccessManager.RemoveRoleAccess(Globals.CallContext, roleName);

            return "OK";
        }

        [XmlRpcMethod("service.GetAdminBackupGroups", Description = "Retrieves admin backup groups for access user")]
        public string[] GetAdminBackupGroups()
        {
            return AccessManager.GetAdminBackupGroups(Globals.CallContext);
        }

        /* Following methods specific to SE */
        [XmlRpcMethod("group.SE_Backup", Description = "Allow remote backup")]
        public bool SEStub1(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        /// <summary>
        /// Like group.SE_Backup above, these group.SE_* calls only return true. Because their names
        /// start with "group.", LoadRights lists them in AllGroupCalls along with the other group
        /// calls.
        /// </summary>
        [XmlRpcMethod("group.SE_CancelBackup", Description = "Cancel a remote backup")]
        public bool SEStub2(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        [XmlRpcMethod("group.SE_Restore", Description = "Start a remote restore")]
        public bool SEStub3(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        [XmlRpcMethod("group.SE_CancelRestore", Description = "Cancel a remote restore")]
        public bool SEStub4(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        [XmlRpcMethod("group.SE_Selection", Description = "Modify file selections remotely")]
        public bool SEStub5(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        [XmlRpcMethod("group.SE_Options", Description = "Modify Backup client options")]
        public bool SEStub6(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }

        [XmlRpcMethod("group.SE_Login", Description = "Allow login to Backup clients")]
        public bool SEStub7(string groupName)
        {
            /* dummy method for backwards comape */
            return true;
        }
        #endregion Admin


        #region REPORT API Methods

        [XmlRpcMethod("reports.GetAppSettings", Description = "Read Report Server settings")]
        public XmlRpcStruct GetAppSettings(string[] settings)
        {
            // Non-admins are refused with an ApplicationException naming the user. The result
            // always holds the same five keys, with DataCollectIntervalMinutes fixed at "0".
            if (!Globals.CallContext.Admin)
            {
                throw new ApplicationException("User " + Globals.CallContext.UserName + " is not an admin");
            }

            XmlRpcStruct result = new XmlRpcStruct();
            result.Add("EnforceRetention", ASGlobals.Settings.EnforceRetention.ToString());
            result.Add("RetentionDays", ASGlobals.Settings.RetentionDays.ToString());
            result.Add("DataCollectIntervalMinutes", "0");
            result.Add("ConnectionString", DBManager.RSConnectionString);
            result.Add("ReportServerUri", ASGlobals.Settings.ReportServerUri.ToString());

            return result;
        }

        [XmlRpcMethod("reports.SetAppSettings", Description = "Set Report Server settings")]
        public string SetAppSettings(XmlRpcStruct settings)
        {
            // Only the keys present are changed. EnforceRetention must arrive as an XML-RPC
            // boolean and RetentionDays as a double: 30.0 becomes 30, 30.9 is truncated to 30, and
            // an int value fails the unboxing cast.
            if (settings.ContainsKey("EnforceRetention"))
            {
                ASGlobals.Settings.EnforceRetention = (bool)settings["EnforceRetention"];
            }

            if (settings.ContainsKey("RetentionDays"))
            {
                ASGlobals.Settings.RetentionDays = (int)(double)settings["RetentionDays"];
            }

            if (settings.ContainsKey("ReportServerUri"))
            {
                // An invalid URI throws here, after any earlier retention changes have already
                // been applied in memory but before they are saved.
                ASGlobals.Settings.ReportServerUri = new Uri((string)settings["ReportServerUri"]);
            }

            SettingsManager.Save(ASGlobals.Settings);

            return "OK";
        }

        [XmlRpcMethod("reports.GetStaticReports", Description = "Read all Enterprise reports")]
        public XmlRpcStruct GetStaticReports()
        {
            // When IsRequestFromSPConsole returns true for the tenant-support minimum version, the
            // call fails with ConsoleUpgradeRequiredException. Its message carries upgrade text
            // only when CheckForConsoleUpdate finds an update URL; otherwise the message is null.
            if (Globals.CallContext.IsRequestFromSPConsole(null, ASGlobals.MinimumConsoleVersionForTenantSupport))
            {
                var url = UpdateChecker.CheckForConsoleUpdate(Globals.CallContext.Request.UserAgentInfo.BrandId);
                var upgradeMessage = url == null ? null : Resources.Your_Console_is_outdated__Please_upgrade_your_Console_to_the_latest_version_ + Environment.NewLine + Environment.NewLine +
                    Resources.Click_OK_to_start_downloading_the_update__Once_the_download_has_completed__you_can_install_the_update_ + Environment.NewLine + Environment.NewLine +
                    Resources.For_assistance__see_FAQ_1078_on_our_Support_Portal_;
                throw new ConsoleUpgradeRequiredException(upgradeMessage);
            }

            var reports = ReportManager.GetEnterpriseReports(Globals.CallContext.Admin);
            var result = new XmlRpcStruct();
            var categories = new List<string>(reports.Count);
            // Each category becomes a key holding its reports as an array, and "categories" lists
            // each one as a "name:name" pair. Categories Usage and Storage give ["Usage:Usage",
            // "Storage:Storage"].
            foreach (string category in reports.Keys)
            {
                result.Add(category, reports[category].ToArray());
                categories.Add(category + ":" + category);
            }

            result.Add("categories", categories.ToArray());

            return result;
        }

        [XmlRpcMethod("reports.GetReportRequests", Description = "Read all report schedules")]
        public string[] GetReportRequests()
        {
            try
            {
                return ReportManager.GetReportRequests();
            }
            catch (Exception e)
            {
                // The error is logged with its exception and rethrown with a bare throw, so the
                // original stack trace is kept.
                _logger.Error(e, "RPC call reports.GetReportRequests gave an error: " + e.Message);
                throw;
            }
        }

        [XmlRpcMethod("reports.CreateReportRequest", Description = "Create report schedule")]
        public string CreateReportRequest(byte[] requestBytes)
        {
            // The request arrives as a byte array, which XML-RPC carries as base64, and is decoded
            // as UTF-8 before being handed to ReportManager.
            return ReportManager.CreateReportRequest(Encoding.UTF8.GetString(requestBytes));
        }

        [XmlRpcMethod("reports.UpdateReportRequest", Description = "Configure report schedule")]
        public string UpdateReportRequest(byte[] requestBytes)
        {
            ReportManager.UpdateReportRequest(Encoding.UTF8.GetString(requestBytes));

            return "OK";
        }

        [XmlRpcMethod("reports.DeleteReportRequest", Description = "Delete report schedule")]
        public string DeleteReportRequest(string uid)
        {
            ReportManager.DeleteReportRequest(uid);

            return "OK";
        }

        [XmlRpcMethod("reports.DeleteReportRequests", Description = "Delete multiple report schedules")]
        public void DeleteReportRequests(string[] uids)
        {
            ReportManager.DeleteReportRequests(uids);
        }

        [XmlRpcMethod("reports.RunReportNow", Description = "Execute reports")]
        public string RunReportNow(string requestXml)
        {
            throw new NotImplementedException("PDF Reports are no longer supported");
        }

        [XmlRpcMethod("reports.EmailReportNow", Description = "Email reports")]
        public void EmailReportNow(string requestXml)
        {
            // The request text is passed as the queue's state argument and delivered later through
            // an IReportManager resolved from the queued provider. The method returns before
            // delivery, so delivery failures do not reach the caller.
            ASConcurrentHelper.Queue<string>((provider, r) => provider.GetRequiredService<IReportManager>().DeliverEntepriseReport(r), requestXml);

            return;
        }


        #endregion

        #endregion

        #endregion
    }
}
