/*
 * Wires the account server's services into a Microsoft dependency-injection container so a
 * provider can later build them on request. AddAccountServerServices is the only public entry
 * point. It first registers every Web API controller type found by AddHttpControllersAsServices,
 * then registers managers, helpers, data-access classes, API services with their handler classes,
 * and the access-control setup. Most services are scoped, so each scope gets its own instance. A
 * few are singletons that either return a static Instance or are built once by the container. Many
 * interfaces are also exposed as scoped Lazy wrappers, so a consumer can defer building a
 * dependency until it first reads Value.
 */
using System;
using System.Linq;
using System.Net.Http.Formatting;
using Garmevan.StoragePlatform.AccountServerProtocol;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Account;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Client;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Data;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Deploy;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Group;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.WebApps;
using Garmevan.StoragePlatform.AccountServerProtocol.AccessControl;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Rpc;
using Garmevan.StoragePlatform.AccountServerProtocol.Sys.Accounts;
using Garmevan.StoragePlatform.AccountServerProtocol.Sys.Server;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.Agents;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Authenticators;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.OpenIdConnect;
using Garmevan.StoragePlatform.AccountServer.OtpServer;
using Garmevan.StoragePlatform.AccountServer.ReportServer;
using Garmevan.StoragePlatform.AccountServer.StoragePools;
using Garmevan.StoragePlatform.AccountServer.Tasks.Factories;
using Garmevan.StoragePlatform.AccountServer.Updates;
using Garmevan.StoragePlatform.AccountServerProtocol.Signup;
using Garmevan.StoragePlatform.Common.Api;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.QueryDataStore;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs;
using Renvinex.Extensions.DependencyInjection;

namespace Garmevan.StoragePlatform.AccountServerProtocol
{
    /// <summary>
    /// Static holder for the extension method; it has no state of its own, and every registration
    /// is stored in the IServiceCollection passed in.
    /// </summary>
    public static class ASCommsManagerServicesExtensions
    {
        /// <summary>
        /// Adds registrations only and resolves nothing itself. Factory lambdas run later, when a
        /// provider first resolves the service, so a lambda may name a service that is registered
        /// further down the method. The Lazy entries for ILegacyMapper, ISPProxyFactory,
        /// IServerRepository and ISPServersHelper rely on this. Call it once per collection:
        /// calling AddSingleton or AddScoped again for the same type adds a second entry, and the
        /// later entry wins for single resolution.
        /// </summary>
        public static void AddAccountServerServices(this IServiceCollection services)
        {
            // Called as a plain static method, although it is declared as an extension, so the
            // controllers are in the collection before any other account server service.
            AddHttpControllersAsServices(services);
            // The factory runs once, on first resolution, and the container keeps that
            // TelemetryClient for the provider's lifetime. SPService.TelemetryConfiguration must
            // therefore be set before anything first asks for it.
            services.AddSingleton(s => new TelemetryClient(SPService.TelemetryConfiguration));
            services.AddScoped<IHttpRouteHandler, HttpRouteHandler>();
            // A singleton factory runs only once, so DI hands out whatever object
            // ASGlobals.Settings held at first resolution. If ASGlobals.Settings is reassigned
            // later, that change is not seen through this registration. The service type is the
            // declared type of ASGlobals.Settings.
            services.AddSingleton(s => ASGlobals.Settings);
            // Scoped, so every service in the same scope that takes StoragePlatformEntities shares
            // one instance, and the scope disposes it when the scope ends if it is disposable.
            services.AddScoped<StoragePlatformEntities>();
            services.AddScoped<StoragePoolNotifierProvider>();
            services.AddScoped<ASCommsManager>();
            // These three singletons hand the container an existing static Instance instead of
            // having it construct one. Code reached through DI and code using the static directly
            // therefore share the same object.
            services.AddSingleton<IServerStatus>(s => ServerStatus.Instance);
            services.AddSingleton<IExitSignalTimer>(s => ExitSignalTimer.Instance);
            services.AddSingleton<IServerConnectionFaults>(s => ServerConnectionFaults.Instance);
            services.AddScoped<IBaseSettingsProvider, BaseSettingsProvider>();
            // ASManager is built once, from the root provider. Any scoped service its constructor
            // takes is therefore created outside every request scope and kept for the life of the
            // application.
            services.AddSingleton<ASManager>();
            // The forwarder is scoped, but it always returns the singleton ASManager, so
            // ISPServerManager is the same object in every scope.
            services.AddScoped<ISPServerManager>(s => s.GetRequiredService<ASManager>());
            // Resolves the concrete ASManager, so Value yields the same singleton that
            // ISPServerManager forwards to. Construction waits until Value is first read.
            services.AddScoped(d => new Lazy<IASManager>(() => d.GetRequiredService<ASManager>()));
            services.AddScoped(d => new Lazy<ISPServerManager>(() => d.GetRequiredService<ISPServerManager>()));

            #region XmlRpc

            services.AddScoped<ASXmlRpcService>();

            #endregion

            #region Managers

            #region Timers

            services.AddScoped<ISPTimerCallbacks, SPTimerCallbacks>();
            #endregion

            #region Authenticators

            services.AddScoped<IAuthenticators, Common.Authenticators>();
            services.AddScoped<ASUserAuthentication>();
            services.AddScoped<ASTokenAuthentication>();
            services.AddScoped<ASAdminAuthentication>();
            services.AddScoped<RSUserAuthentication>();
            services.AddScoped<BackupClientAuthentication>();
            services.AddScoped<AccountAuthentication>();
            services.AddScoped<ASLogsAuthentication>();

            #endregion

            #region House Keeper

            // A singleton shared by all scopes. The Lazy on the next line only delays the first
            // lookup; it never creates a second instance.
            services.AddSingleton<IASDataKeyManager, ASDataKeyManager>();
            services.AddScoped(d => new Lazy<IASDataKeyManager>(() => d.GetRequiredService<IASDataKeyManager>()));
            services.AddScoped<IASHouseKeeper, ASHouseKeeper>();
            // A forwarder, so ISPHouseKeeper and IASHouseKeeper give the same ASHouseKeeper within
            // one scope. Registering ASHouseKeeper twice would create two instances per scope.
            services.AddScoped<ISPHouseKeeper>(s => s.GetRequiredService<IASHouseKeeper>());
            services.AddScoped(d => new Lazy<IASHouseKeeper>(() => d.GetRequiredService<IASHouseKeeper>()));

            #endregion

            #region Telemetry

            services.AddScoped<ISPTelemetryHelper, ASTelemetryHelper>();
            services.AddScoped(d => new Lazy<ISPTelemetryHelper>(() => d.GetRequiredService<ISPTelemetryHelper>()));

            #endregion

            #region ConcurrentHelpers

            // A single ASConcurrentHelper for the whole application. Through the forwarder below
            // it also serves ISPConcurrentHelper, and OtpManager receives it at construction.
            services.AddSingleton<IASConcurrentHelper, ASConcurrentHelper>();
            services.AddSingleton<ISPConcurrentHelper>(s => s.GetRequiredService<IASConcurrentHelper>());

            #endregion 

            #region ConcurrentUpdates

            services.AddScoped<IConcurrentAccountSettingsUpdater, ConcurrentAccountSettingsUpdater>();

            #endregion

            #region Factories

            services.AddScoped<AccountDeleteFactory>();
            services.AddScoped<AddGroupFactory>();
            services.AddScoped<ProcessAgentUpdateFactory>();
            services.AddScoped<UpdateSettingsOnSSFactory>();

            // The only singleton in the factories group. The active event task list it holds is
            // shared across all scopes, not rebuilt per request.
            services.AddSingleton<IActiveEventTasks, ActiveEventTasks>();

            #endregion

            #region AgentModuleBoms

            services.AddScoped<IAgentModuleBoms, AgentModuleBoms>();

            #endregion

            #region Events

            services.AddScoped<IEventManager, EventManager>();
            services.AddScoped<IEventMonitor, EventMonitor>();
            services.AddScoped<IEventProcessor, EventProcessor>();

            #endregion

            #region Storage pools

            services.AddScoped<IStoragePoolManager, StoragePoolManager>();

            #endregion

            #region SybSonic Managers

            services.AddScoped<IUserAccessLog, UserAccessLog>();
            services.AddScoped<IAccessUserDataAccess, AccessUserDataAccess>();
            services.AddScoped<ITenantDataAccess, TenantDataAccess>();
            services.AddScoped<IGroupDataAccess, GroupDataAccess>();
            services.AddScoped<IStoragePoolDataAccess, StoragePoolDataAccess>();
            services.AddScoped<IAccessManager, AccessManager>();
            services.AddScoped<IActivityManager, ActivityManager>();
            services.AddScoped<IDbAccess, DbAccess>();
            services.AddScoped<ITenantUserHelper, TenantUserHelper>();
            services.AddScoped<IAccountManager, AccountManager>();
            services.AddScoped<ITimeZoneManager, TimeZoneManager>();
            services.AddScoped<IOidcManager, OidcManager>();
            services.AddScoped<IGroupManager, GroupManager>();
            services.AddScoped<ILicenceManager, LicenceManager>();
            services.AddScoped<IPluginManager, PluginManager>();
            services.AddScoped<IUpdateManagerGen1, UpdateManagerGen1>();
            services.AddScoped<IServiceManager, ServiceManager>();
            services.AddScoped<IDataErasureHelp, DataErasureHelper>();
            services.AddScoped<IDataErasureDataAccess, DataErasureDataAccess>();
            services.AddScoped<IBackupAccountMalwareDbAccess, BackupAccountMalwareDbAccess>();
            services.AddScoped<IBackupAccountMalwareFilesDbAccess, BackupAccountMalwareFilesDbAccess>();
            services.AddScoped<IMalwareScanNotificationService, MalwareScanNotificationService>();
            services.AddScoped<IMalwareScanService, MalwareScanService>();
            services.AddScoped<IOneTimePasswordDataAccess, OneTimePasswordDataAccess>();
            services.AddScoped<IReportDataAccess, ReportDataAccess>();
            services.AddScoped<IASManagerDataAccess, ASManagerDataAccess>();
            services.AddScoped<IScanResultsDataAccess, ScanResultsDataAccess>();

            #endregion

            services.AddScoped<IReportManager, ReportManager>();

            #region Smtp

            services.AddScoped<ISmtpHelper, SmtpHelper>();

            #endregion

            #region TaskHelper

            services.AddScoped<ITaskHelper, TaskHelper>();

            #endregion

            #region Notification Service

            services.AddScoped<INotificationService, NotificationService>();

            #endregion

            #region UpdateManager

            services.AddScoped<IUpdateService, UpdateService>();
            services.AddScoped<ISPPasswordHelper, ASPasswordHelper>();
            services.AddScoped<IUtilitiesHelper, UtilitiesHelper>();
            services.AddScoped<IUpdateCleaner, UpdateCleaner>();
            services.AddScoped<IAgentUpdateCleaner, AgentUpdateCleaner>();
            services.AddScoped<IUpdateHelper, UpdateHelper>();
            services.AddScoped<IUpdateProcessor, UpdateProcessor>();
            services.AddScoped<IClientUpdateHelper, ClientUpdateHelper>();
            services.AddScoped<IIdentityServerHelper, IdentityServerHelper>();

            #endregion

            #region BrandsHelper

            services.AddScoped<IBrandsHelper, BrandsHelper>();

            #endregion

            #region ActivationHelper

            services.AddScoped<IActivationHelper, ActivationHelper>();

            #endregion

            #region ClientRequestHelper

            services.AddScoped<IClientRequestHelper, ClientRequestHelper>();
            services.AddScoped<IBackupAccountHelper, BackupAccountHelper>();
            services.AddScoped<IBackupServerHelper, BackupServerHelper>();
            services.AddScoped<IASPerformanceHelper, ASPerformanceHelper>();
            services.AddScoped<IServerSettingsHelper, ServerSettingsHelper>();
            services.AddScoped<IChangedServerSettingsHelper, ChangedServerSettingsHelper>();
            services.AddScoped<ISPUpdateHelper, ASUpdateHelper>();
            // Two separate registrations of ASUpdateHelper, unlike the forwarding pattern used
            // elsewhere. Within one scope, ISPUpdateHelper and IASUpdateHelper therefore resolve
            // to two distinct ASUpdateHelper instances.
            services.AddScoped<IASUpdateHelper, ASUpdateHelper>();
            services.AddScoped<ISPInstallHelper, SPInstallHelper>();

            #endregion

            #region ServerSyncHelper

            services.AddScoped<IASServerSyncHelper, ASServerSyncHelper>();

            #endregion

            #region AccountSettingsUpdateHelper

            services.AddScoped<IAccountSettingsUpdateHelper, AccountSettingsUpdateHelper>();

            #endregion

            #region AgentUpdater

            services.AddScoped<IAgentInfoHelper, AgentInfoHelper>();
            services.AddScoped<IGroupFeatureHelper, GroupFeatureHelper>();
            services.AddScoped<IAccountEventHelper, AccountEventHelper>();
            services.AddScoped<IBinaryRequestHelper, BinaryRequestHelper>();
            services.AddScoped<IOnlineServerHelper, OnlineServerHelper>();
            services.AddScoped<IUpdateChecker, UpdateChecker>();
            services.AddScoped<ISPSettingsHelper, ASSettingsHelper>();
            services.AddScoped<IDotNetVersionsHelper, DotNetVersionsHelper>();
            services.AddScoped<IASRestoreHelper, ASRestoreHelper>();
            services.AddScoped<ILogsHelper, LogsHelper>();
            services.AddScoped<ISPServerBackupHelper, SPServerBackupHelper>();

            // Each Lazy is scoped and built from the scope's own provider d. Value therefore
            // returns the same instance a direct request in that scope would get, and nothing is
            // constructed until Value is first read.
            services.AddScoped(d => new Lazy<IEventManager>(() => d.GetRequiredService<IEventManager>()));
            services.AddScoped(d => new Lazy<IAccountManager>(() => d.GetRequiredService<IAccountManager>()));
            services.AddScoped(d => new Lazy<IActivityManager>(() => d.GetRequiredService<IActivityManager>()));
            services.AddScoped(d => new Lazy<IAccessManager>(() => d.GetRequiredService<IAccessManager>()));
            services.AddScoped(d => new Lazy<IGroupManager>(() => d.GetRequiredService<IGroupManager>()));
            services.AddScoped(d => new Lazy<IPluginManager>(() => d.GetRequiredService<IPluginManager>()));
            // ILegacyMapper, ISPProxyFactory and IServerRepository are singletons registered
            // further down. A Lazy of them still returns the one shared Instance; it is only the
            // wrapper that is created per scope.
            services.AddScoped(d => new Lazy<ILegacyMapper>(() => d.GetRequiredService<ILegacyMapper>()));
            services.AddScoped(d => new Lazy<IReportManager>(() => d.GetRequiredService<IReportManager>()));
            services.AddScoped(d => new Lazy<ISPPasswordHelper>(() => d.GetRequiredService<ISPPasswordHelper>()));
            services.AddScoped(d => new Lazy<IStoragePoolManager>(() => d.GetRequiredService<IStoragePoolManager>()));            
            services.AddScoped(d => new Lazy<IUpdateService>(() => d.GetRequiredService<IUpdateService>()));
            services.AddScoped(d => new Lazy<ISPProxyFactory>(() => d.GetRequiredService<ISPProxyFactory>()));
            services.AddScoped(d => new Lazy<IServerRepository>(() => d.GetRequiredService<IServerRepository>()));
            services.AddScoped(d => new Lazy<IDataErasureHelp>(() => d.GetRequiredService<IDataErasureHelp>()));
            services.AddScoped(d => new Lazy<ITaskHelper>(() => d.GetRequiredService<ITaskHelper>()));
            services.AddScoped(d => new Lazy<ISmtpHelper>(() => d.GetRequiredService<ISmtpHelper>()));
            services.AddScoped(d => new Lazy<IUpdateManagerGen1>(() => d.GetRequiredService<IUpdateManagerGen1>()));
            services.AddScoped(d => new Lazy<ILicenceManager>(() => d.GetRequiredService<ILicenceManager>()));
            services.AddScoped(d => new Lazy<IClientRequestHelper>(() => d.GetRequiredService<IClientRequestHelper>()));
            services.AddScoped(d => new Lazy<IBackupAccountHelper>(() => d.GetRequiredService<IBackupAccountHelper>()));
            services.AddScoped(d => new Lazy<IOnlineServerHelper>(() => d.GetRequiredService<IOnlineServerHelper>()));
            services.AddScoped(d => new Lazy<IUpdateChecker>(() => d.GetRequiredService<IUpdateChecker>()));
            services.AddScoped(d => new Lazy<IASServerSyncHelper>(() => d.GetRequiredService<IASServerSyncHelper>()));
            services.AddScoped(d => new Lazy<IASPerformanceHelper>(() => d.GetRequiredService<IASPerformanceHelper>()));
            services.AddScoped(d => new Lazy<IASUpdateHelper>(() => d.GetRequiredService<IASUpdateHelper>()));
            services.AddScoped(d => new Lazy<IAccountSettingsUpdateHelper>(() => d.GetRequiredService<IAccountSettingsUpdateHelper>()));
            services.AddScoped(d => new Lazy<IASRestoreHelper>(() => d.GetRequiredService<IASRestoreHelper>()));
            services.AddScoped(d => new Lazy<IDotNetVersionsHelper>(() => d.GetRequiredService<IDotNetVersionsHelper>()));
            // ISPServersHelper is registered only further down, as a forwarder to
            // IASServersHelper. Value therefore yields the scope's ASServersHelper.
            services.AddScoped(d => new Lazy<ISPServersHelper>(() => d.GetRequiredService<ISPServersHelper>()));
            services.AddScoped(d => new Lazy<ISPServerBackupHelper>(() => d.GetRequiredService<ISPServerBackupHelper>()));

            #endregion

            services.AddScoped<IASServersHelper, ASServersHelper>();
            // The forwarder gives one ASServersHelper per scope behind both interfaces and behind
            // the Lazy<IASServersHelper> on the next line.
            services.AddScoped<ISPServersHelper>(provider => provider.GetRequiredService<IASServersHelper>());
            services.AddScoped(s => new Lazy<IASServersHelper>(() => s.GetRequiredService<IASServersHelper>()));

            #region Console Updater

            // Builds UpdateProcessor and UpdateHelper by hand instead of resolving
            // IUpdateProcessor and IUpdateHelper. Each console updater resolution gets a fresh
            // pair, not the scoped instances other services receive. Only IUtilitiesHelper,
            // IUpdateCleaner and IReportManager come from the container.
            services.AddScoped<IConsoleUpdater>(s => new ConsoleUpdater(new UpdateProcessor(s.GetRequiredService<IUtilitiesHelper>(), new UpdateHelper(s.GetRequiredService<IUpdateCleaner>(), s.GetRequiredService<IReportManager>()))));

            #endregion

            #region Platform Updater

            // Same hand-built chain as the console updater, using the same IUpdateCleaner, so the
            // two updaters differ only in the outer PlatformUpdater.
            services.AddScoped<IPlatformUpdater>(s => new PlatformUpdater(new UpdateProcessor(s.GetRequiredService<IUtilitiesHelper>(), new UpdateHelper(s.GetRequiredService<IUpdateCleaner>(), s.GetRequiredService<IReportManager>()))));

            #endregion

            #region Agent Updater

            // Differs from the two updaters above only in passing IAgentUpdateCleaner into
            // UpdateHelper. Agent updates therefore use the agent cleaner while the other
            // components stay the same.
            services.AddScoped<IAgentUpdater>(s => new AgentUpdater(new UpdateProcessor(s.GetRequiredService<IUtilitiesHelper>(), new UpdateHelper(s.GetRequiredService<IAgentUpdateCleaner>(), s.GetRequiredService<IReportManager>()))));

            #endregion
            
            #region Otp Notifier

            services.AddScoped<IOtpNotifier, OtpNotifier>();
            // The OTP delays are read from ASGlobals.Settings at each resolution and treated as
            // milliseconds. For example, MinimumOtpDelay 250 and MaximumOtpDelay 2000 produce
            // bounds of 0.25 s and 2 s. The data-access dependency and the singleton concurrent
            // helper come from the container.
            services.AddScoped<IOtpManager>(s => new OtpManager(TimeSpan.FromMilliseconds(ASGlobals.Settings.MinimumOtpDelay), TimeSpan.FromMilliseconds(ASGlobals.Settings.MaximumOtpDelay), s.GetRequiredService<IOneTimePasswordDataAccess>(), s.GetRequiredService<IASConcurrentHelper>()));

            #endregion

            #region ProxyFactory

            // Returns the static SPProxyFactory.Instance. The container neither creates it nor
            // replaces it.
            services.AddSingleton<ISPProxyFactory>(s => SPProxyFactory.Instance);

            #endregion

            #region Mapper

            services.AddSingleton<ILegacyMapper>(s => LegacyMapper.Instance);

            #endregion

            #region DBManager

            services.AddScoped<IDBManager, DBManager>();
            services.AddScoped(d => new Lazy<IDBManager>(() => d.GetRequiredService<IDBManager>())); // allows the user of lazy loading when needed
            #endregion

            #region ServerRepository

            services.AddSingleton<IServerRepository>(s => ServerRepository.Instance);

            #endregion

            #region InstrumentationHelper

            services.AddSingleton<IInstrumentationHelper>(s => { return InstrumentationHelper.Instance; });
            #endregion

            #region Agent

            services.AddScoped<IAgentDefinitions, AgentDefinitions>();

            #endregion

            #region Sessions

            services.AddScoped<DBSessionManager>();
            services.AddScoped<SPSessionManager>();
            // ASGlobals.ScaleOutAS is checked each time a scope first resolves ISPSessionManager.
            // When it is true, the scope gets DBSessionManager; otherwise it gets
            // SPSessionManager. Both concrete classes are registered just above so that either
            // branch can be built with its dependencies.
            services.AddScoped<ISPSessionManager>(s => (ASGlobals.ScaleOutAS) ? s.GetRequiredService<DBSessionManager>() : s.GetRequiredService<SPSessionManager>());

            // Resolves through ISPSessionManager, so Value follows the same ScaleOutAS choice as a
            // direct request in that scope.
            services.AddScoped(d => new Lazy<ISPSessionManager>(() => d.GetRequiredService<ISPSessionManager>()));

            #endregion

            #region Signup

            services.AddScoped<IOtpTelemetry, OtpTelemetry>();
            services.AddScoped<ISignupHelper, SignupHelper>();
            services.AddScoped<ISignupTelemetry, SignupTelemetry>();
            #endregion

            #endregion

            #region Api

            // One shared factory instance, taken from the static Instance, serves every scope.
            services.AddSingleton<ISPServiceApiFactory>(s => SPServiceApiFactory.Instance);

            #region TaskManager

            // ISPTaskManager forwards to the scoped IASTaskManager, so both interfaces (and the
            // Lazy<ISPTaskManager> below) resolve to one ASTaskManager per scope.
            services.AddScoped<IASTaskManager, ASTaskManager>();
            services.AddScoped<ISPTaskManager>(s => s.GetRequiredService<IASTaskManager>());
            services.AddScoped(d => new Lazy<ISPTaskManager>(() => d.GetRequiredService<ISPTaskManager>()));
            // Resolves IASTaskManager directly. Value is therefore the same scoped ASTaskManager
            // that the Lazy<ISPTaskManager> above returns.
            services.AddScoped(d => new Lazy<IASTaskManager>(() => d.GetRequiredService<IASTaskManager>()));

            #endregion

            #region Query Store

            services.AddScoped<IQueryStore, QueryStore>();

            #endregion

            #region Deploy

            // Each API area registers its service behind an interface and its handler as a
            // concrete scoped class. A handler resolved in a scope shares that scope's instances
            // of the services it depends on.
            services.AddScoped<IDeployService, ASDeployApiService>();
            services.AddScoped<ASDeployApiServiceHandler>();

            #endregion

            #region System

            services.AddScoped<IASSystemApiService, ASSystemApiService>();
            services.AddScoped<ASSystemApiServiceHandler>();
            #endregion

            #region Data

            services.AddScoped<IASDataErasureApiService, ASDataErasureApiService>();
            services.AddScoped<ASDataApiServiceHandler>();
            #endregion

            #region Client

            services.AddScoped<IASClientApiService, ASClientApiService>();
            services.AddScoped<ASClientApiServiceHandler>();
            #endregion

            #region Logs

            services.AddScoped<ILogSessionApiService, LogSessionApiService>();
            services.AddScoped<LogSessionApiServiceHandler>();

            #endregion

            #region Activity

            services.AddScoped<IActivityApiService, ASActivityApiService>();
            services.AddScoped<ASActivityApiServiceHandler>();
            #endregion

            #region Account

            services.AddScoped<IASAccountApiService, ASAccountApiService>();
            services.AddScoped<ASAccountApiServiceHandler>();
            #endregion

            #region Group 

            services.AddScoped<IASGroupApiService, ASGroupApiService>();
            services.AddScoped<ASGroupLimitApiServiceHandler>();
            #endregion

            #region Server 

            services.AddScoped<IAccountServerService, AccountServerService>();
            services.AddScoped<AccountServerServiceHandler>();
            #endregion

            #region Accounts System

            services.AddScoped<IASAccountService, ASAccountService>();
            services.AddScoped<ASAccountServiceHandler>();
            #endregion

            #region Agents System

            services.AddScoped<ISPAgentsApiService, SPAgentsApiService>();
            services.AddScoped<SPAgentsApiServiceHandler>();
            #endregion

            #region Sessions System

            services.AddScoped<IASSessionsApiService, ASSessionsApiService>();
            services.AddScoped<ASSessionsApiServiceHandler>();
            #endregion

            #region WebApps System

            services.AddScoped<IWebAppsApiService, WebAppsApiService>();
            services.AddScoped<WebAppsApiServiceHandler>();
            #endregion

            #region Access Control

            // Registered under the custom interface that UseRightBasedAccessControl names below.
            // The access-control setup resolves RightBasedAccessControlService through this entry,
            // per scope.
            services.AddScoped<ICustomRightBasedAccessControlService, RightBasedAccessControlService>();

            #endregion

            // Configures access control on the same collection. Authorization must therefore be
            // set up in this method along with everything else, not separately.
            services.AddAccessControl(options =>
            {
                // Selects the RoleOrRight policy, then enables both the default role-based check
                // and the right-based check. The right-based check resolves through
                // ICustomRightBasedAccessControlService.
                options.Policy = Renvinex.Authorization.AccessControl.AccessControlPolicy.RoleOrRight;
                options.UseDefaultRoleBasedAccessControl();
                options.UseRightBasedAccessControl<ICustomRightBasedAccessControlService>();
            });

            #endregion
        }

        /// <summary>
        /// Finds the Web API controllers by reflection so each one can be built by the container,
        /// with its constructor dependencies filled from the registrations in
        /// AddAccountServerServices.
        /// </summary>
        private static void AddHttpControllersAsServices(this IServiceCollection services)
        {
            // Scans only the public types of the assembly that defines ASCommsManager. Abstract
            // types and open generic definitions are dropped because neither can be constructed.
            // Of what remains, it keeps the types that System.Web.Http.ApiController can be
            // assigned from, so controllers in other assemblies are not found.
            var controllerTypes = typeof(ASCommsManager).Assembly.GetExportedTypes().Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition).Where(t => typeof(System.Web.Http.ApiController).IsAssignableFrom(t));
            foreach (var controllerType in controllerTypes)
            {

                // Transient, so each resolution creates a new controller, as Web API needs a fresh
                // ApiController per request. The controller is registered under its own concrete
                // type, so it must be looked up by that type.
                services.AddTransient(controllerType);
            }
        }

    }
}
