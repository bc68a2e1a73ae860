/*
 * Registers the storage server's services in a Microsoft dependency-injection container: public
 * API controllers found by reflection, two named EasyCaching in-memory caches, singletons that
 * wrap existing static instances, and scoped managers, helpers and API service handlers. Many
 * services also get a transient Lazy<T> registration whose factory resolves the real service from
 * the same provider only when Value is first read. Some interfaces are forwarded to another
 * registration so that both names return one shared object. AddStorageServerServices is the public
 * entry point, and it runs the controller scan before the other registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.Agents;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.activity;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.client;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.storage;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.system;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.tasks;
using Garmevan.StoragePlatform.StorageServerProtocol.Rpc;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts.Data;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Server;
using EasyCaching.InMemory;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Static class to add extensions to CommsManager services
    /// </summary>
    public static class SSCommsManagerServicesExtensions
    {

        /// <summary>
        /// Add services to IServiceCollection
        /// </summary>
        /// <param name="services"></param>
        public static void AddStorageServerServices(this IServiceCollection services)
        {
            //Add HttpController Http API services
            services.AddHttpControllersSsServices();

            //Easy caching
            services.AddEasyCaching(options =>
            {
                // Two separate in-memory providers are registered under the names AccountSettings
                // and LocalSettings, so a consumer has to select a provider by name to reach the
                // right cache; their settings are identical.
                options.UseInMemory(config =>
                {
                    // A new options object replaces the default DBConfig, so every property other
                    // than ExpirationScanFrequency keeps its InMemoryCachingOptions default.
                    config.DBConfig = new InMemoryCachingOptions
                    {
                        //Scan for expiration 60 minutes
                        ExpirationScanFrequency = 3600,
                    };
                    // Zero turns off the random extra seconds EasyCaching can add to each entry's
                    // expiration, so an entry expires exactly when its stored expiration says.
                    config.MaxRdSecond = 0;
                }, "AccountSettings");
                // Same settings as the AccountSettings provider above; a change meant for both
                // caches has to be made in both blocks.
                options.UseInMemory(config =>
                {
                    config.DBConfig = new InMemoryCachingOptions
                    {
                        //Scan for expiration 60 minutes
                        ExpirationScanFrequency = 3600,
                    };
                    config.MaxRdSecond = 0;
                }, "LocalSettings");
            });

            // Built by a factory, so the client is created on first resolution from whatever
            // SPService.TelemetryConfiguration holds at that moment, then reused for the
            // container's lifetime.
            services.AddSingleton(s => new TelemetryClient(SPService.TelemetryConfiguration));

            services.AddScoped<IHttpRouteHandler, HttpRouteHandler>();

            // Registered with the object itself, so SSFactory.Instance is read here during
            // registration, unlike the factory lambdas below that read their static instance on
            // first resolution.
            services.AddSingleton<ISSFactory>(SSFactory.Instance);
            services.AddScoped<SSCommsManager>();

            // The container hands out the same object that code reading ServerStatus.Instance
            // directly would get.
            services.AddSingleton<IServerStatus>(s => ServerStatus.Instance);
            services.AddSingleton<IExitSignalTimer>(s => ExitSignalTimer.Instance);

            services.AddSingleton<SSManager>();
            // Both Lazy wrappers resolve the single SSManager registered above, so ISSManager and
            // ISPServerManager consumers share one instance, built only when Value is first read;
            // in this method the two interfaces are offered only through Lazy<T>.
            services.AddTransient(s => new Lazy<ISSManager>(() => s.GetRequiredService<SSManager>()));
            services.AddTransient(s => new Lazy<ISPServerManager>(() => s.GetRequiredService<SSManager>()));

            // Services for IXmlRpc SS
            services.AddScoped<SSXmlRpcService>();

            services.AddScoped<ISPHouseKeeper, SSHouseKeeper>();
            // The Lazy factory calls GetRequiredService on the provider that created the wrapper,
            // so inside a scope it yields that scope's housekeeper; every Lazy registration below
            // works the same way.
            services.AddTransient(s => new Lazy<ISPHouseKeeper>(() => s.GetRequiredService<ISPHouseKeeper>()));

            //Make scoped for distributed tracing & object lifetime
            services.AddScoped<ISSTelemetryHelper, SSTelemetryHelper>();
            // Forwards to the ISSTelemetryHelper registration, so within a scope both interfaces
            // return the same SSTelemetryHelper object instead of two separate ones.
            services.AddScoped<ISPTelemetryHelper>(s => s.GetRequiredService<ISSTelemetryHelper>());
            services.AddTransient(s => new Lazy<ISPTelemetryHelper>(() => s.GetRequiredService<ISPTelemetryHelper>()));

            // Singleton, so one SSConcurrentHelper is shared by every scope, unlike the scoped
            // helpers around it.
            services.AddSingleton<ISPConcurrentHelper, SSConcurrentHelper>();
            services.AddScoped<ISPTimerCallbacks, SPTimerCallbacks>();

            // The three authentication classes below are registered by concrete type only, so they
            // are resolved by class name, one instance per scope.
            services.AddScoped<IAuthenticators, Authenticators>();
            services.AddScoped<SPUserAuthentication>();
            services.AddScoped<StorageServer.Authenticators.MirrorUserAuthentication>();
            services.AddScoped<StorageServer.Authenticators.BackupClientSessionAuthentication>();

            services.AddSingleton<ISPServiceApiFactory>(s => SPServiceApiFactory.Instance);
            services.AddSingleton<IActivityManager>(s => ActivityManager.Instance);

            services.AddTransient(s => new Lazy<IActivityManager>(() => s.GetRequiredService<IActivityManager>()));
            services.AddScoped<ISPSessionManager, SPSessionManager>();
            services.AddTransient(s => new Lazy<ISPSessionManager>(() => s.GetRequiredService<ISPSessionManager>()));

            services.AddScoped<ISSTaskManager, SSTaskManager>();
            // Same forwarding as the telemetry helper: both task-manager interfaces give one
            // SSTaskManager per scope, and the two Lazy wrappers below reach that same object.
            services.AddScoped<ISPTaskManager>(s => s.GetRequiredService<ISSTaskManager>());

            services.AddTransient(s => new Lazy<ISPTaskManager>(() => s.GetRequiredService<ISPTaskManager>()));
            services.AddTransient(s => new Lazy<ISSTaskManager>(() => s.GetRequiredService<ISSTaskManager>()));

            services.AddScoped<IMirrorManager, MirrorManager>();
            services.AddScoped<IAccountManager, AccountManager>();

            //Make scoped for distributed tracing & object lifetime
            services.AddScoped<ISSEventManager, SSEventManager>();

            services.AddTransient(s => new Lazy<IAccountManager>(() => s.GetRequiredService<IAccountManager>()));
            services.AddTransient(s => new Lazy<ISSEventManager>(() => s.GetRequiredService<ISSEventManager>()));

            services.AddScoped<IUpdateManagerGen3, UpdateManagerGen3>();
            services.AddScoped<IEseUpdateService, EseUpdateService>();

            services.AddScoped<ISSPerformanceHelper, SSPerformanceHelper>();
            services.AddScoped<ISPPasswordHelper, SSPasswordHelper>();
            services.AddScoped<IAgentDefinitions, AgentDefinitions>();
            services.AddScoped<IUtilitiesHelper, UtilitiesHelper>();
            services.AddScoped<ISPUpdateHelper, SPUpdateHelper>();
            services.AddScoped<ISPInstallHelper, SPInstallHelper>();
            services.AddScoped<ISSServerSyncHelper, SSServerSyncHelper>();
            services.AddScoped<IRollupHelper, RollupHelper>();
            services.AddScoped<IDeleteAccountsHelper, DeleteAccountsHelper>();
            services.AddScoped<IAccountUpgradeHelper, AccountUpgradeHelper>();
            services.AddScoped<IBackupsHelper, BackupsHelper>();
            services.AddScoped<ISPSettingsHelper, SSSettingsHelper>();
            services.AddScoped<IOnlineServerHelper, OnlineServerHelper>();
            services.AddScoped<ISPServerBackupHelper, SSServerBackupHelper>();
            services.AddScoped<IDotNetVersionsHelper, DotNetVersionsHelper>();
            services.AddScoped<ISPServersHelper, SSServersHelper>();
            services.AddScoped<ILogsHelper, LogsHelper>();

            // In this method only these helpers get a Lazy wrapper; the other helpers above can
            // only be injected directly.
            services.AddTransient(s => new Lazy<ISSPerformanceHelper>(() => s.GetRequiredService<ISSPerformanceHelper>()));
            services.AddTransient(s => new Lazy<ISSServerSyncHelper>(() => s.GetRequiredService<ISSServerSyncHelper>()));
            services.AddTransient(s => new Lazy<IRollupHelper>(() => s.GetRequiredService<IRollupHelper>()));
            services.AddTransient(s => new Lazy<ISPPasswordHelper>(() => s.GetRequiredService<ISPPasswordHelper>()));
            services.AddTransient(s => new Lazy<ISPSettingsHelper>(() => s.GetRequiredService<ISPSettingsHelper>()));
            services.AddTransient(s => new Lazy<IOnlineServerHelper>(() => s.GetRequiredService<IOnlineServerHelper>()));
            services.AddTransient(s => new Lazy<ISPServerBackupHelper>(() => s.GetRequiredService<ISPServerBackupHelper>()));
            services.AddTransient(s => new Lazy<ISPServersHelper>(() => s.GetRequiredService<ISPServersHelper>()));
            services.AddTransient(s => new Lazy<IDotNetVersionsHelper>(() => s.GetRequiredService<IDotNetVersionsHelper>()));

            // Handlers
            services.AddScoped<SSSystemApiService>();
            // Each handler is registered by its concrete class and scoped like the service next to
            // it, so everything resolved in one scope sees the same service instance.
            services.AddScoped<SSSystemApiServiceHandler>();

            services.AddScoped<ILogApiService, LogApiService>();
            services.AddScoped<LogApiServiceHandler>();

            services.AddScoped<IActivityApiService, SSActivityApiService>();
            services.AddScoped<SSActivityApiServiceHandler>();

            services.AddScoped<SSTaskApiServiceHandler>();

            services.AddScoped<ISSClientApiService, SSClientApiService>();
            services.AddScoped<SSClientApiServiceHandler>();

            services.AddScoped<ISSStorageApiService, SSStorageApiService>();
            services.AddScoped<SSStorageApiServiceHandler>();

            services.AddScoped<IStorageServerService, StorageServerService>();
            services.AddScoped<StorageServerServiceHandler>();

            services.AddScoped<ISSDataService, SSDataService>();
            services.AddScoped<StorageServerProtocol.Sys.accounts.data.SSDataServiceHandler>();

            services.AddScoped<ISSAccountService, SSAccountService>();
            services.AddScoped<SSAccountServiceHandler>();

            services.AddScoped<SPAgentsApiServiceHandler>();
            services.AddScoped<ISPAgentsApiService, SPAgentsApiService>();
            services.AddScoped<SPAgentsApiServiceHandler>();
        }

        /// <summary>
        /// Registers every public, concrete ApiController type from the assembly that defines
        /// SSCommsManager, so new controllers in that assembly are picked up without editing this
        /// method.
        /// </summary>
        private static void AddHttpControllersSsServices(this IServiceCollection services)
        {
            // GetExportedTypes returns only public types; abstract classes and open generic
            // definitions are dropped because the container cannot construct them.
            IEnumerable<Type> controllersToRegister = typeof(SSCommsManager).Assembly.GetExportedTypes()
                .Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition)
                .Where(t => typeof(ApiController).IsAssignableFrom(t));

            foreach (Type controller in controllersToRegister)
            {
                // Registered as transient under its own type, so each resolution creates a new
                // controller instance.
                services.AddTransient(controller);
            }
        }
    }
}
