using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

using Microsoft.Extensions.DependencyInjection;

using NLog;

using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Starts and stops the account server, drives its timers and runs the task queue when tasks were queued. A
    /// single instance serves the process: the one the DI container creates, or, where no container runs, one made
    /// on first use.
    /// </summary>
    public class ASManager : SPServerManager, IASManager
    {
        private const string BackupServerKey = "BackupServer";
        private const string ReportServerKey = "ReportServer";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static ASManager instance;

        private readonly IServiceProvider serviceProvider;
        private readonly ISPConcurrentHelper concurrentHelper;

        /// <summary>Creates the manager; the last one created is <see cref="Instance"/>.</summary>
        public ASManager(IExitSignalTimer exitSignalTimer, IServerStatus serverStatus, IServiceProvider serviceProvider, ISPConcurrentHelper concurrentHelper)
            : base(exitSignalTimer, serverStatus, serviceProvider, concurrentHelper)
        {
            this.serviceProvider = serviceProvider;
            this.concurrentHelper = concurrentHelper;
            instance = this;
        }

        /// <summary>Gets the account server manager of this process.</summary>
        public static ASManager Instance => instance ?? (instance = new ASManager(ExitSignalTimer.Instance, ServerStatus.Instance, null, null));

        /// <inheritdoc />
        protected override ILogger Logger => logger;

        /// <inheritdoc />
        public override StartupError Start()
        {
            StartupError result = Starting("AccountServer", ASGlobals.Settings);
            if (result != StartupError.OK)
            {
                return result;
            }

            if (string.IsNullOrEmpty(ASGlobals.Settings.ServerSecret))
            {
                ASGlobals.Settings.ServerSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                SettingsManager.Save(ASGlobals.Settings);
            }
            Globals.ServerSecret = ASGlobals.Settings.ServerSecret;

            // The databases and their schema are created when they are missing.
            using (var scope = serviceProvider.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<IDBManager>().EnsureDatabasesExist();
                AddStorageServerToAdd(scope.ServiceProvider);
            }

            Directory.CreateDirectory(ASGlobals.Settings.TaskQueuePath);
            Directory.CreateDirectory(ASGlobals.Settings.CompletedTaskPath);

            // Tasks left in the queue by the last run are picked up on the first second tick.
            SPTaskManager.NewTasksQueued = true;

            return base.Start();
        }

        /// <summary>
        /// Takes the storage server of the setting StorageServerToAdd (guid@ip:port) into the servers with that guid, as
        /// the console's MonitorServer does when the server is not known yet, then clears the setting.
        /// </summary>
        private static void AddStorageServerToAdd(IServiceProvider provider)
        {
            string toAdd = ASGlobals.Settings.StorageServerToAdd;
            if (string.IsNullOrEmpty(toAdd))
            {
                return;
            }

            int at = toAdd.IndexOf('@');
            int colon = toAdd.LastIndexOf(':');
            string ip = toAdd.Substring(at + 1, colon - at - 1);
            int port = int.Parse(toAdd.Substring(colon + 1));
            try
            {
                provider.GetRequiredService<ILegacyMapper>().GetServerId(ip, port, PresetServerType.StorageServer);
            }
            catch (ApplicationException)
            {
                provider.GetRequiredService<IOnlineServerHelper>().AddServer(PresetServerType.StorageServer, ip, port, null, null, null, toAdd.Substring(0, at));
            }

            ASGlobals.Settings.StorageServerToAdd = null;
            provider.GetRequiredService<ISPSettingsHelper>().SaveSettings();
        }

        /// <summary>Runs the task queue in a scope of its own when new tasks were queued.</summary>
        protected override void OnSecondTimer(TimeSpan timeOfDay)
        {
            if (!SPTaskManager.NewTasksQueued || SPTaskManager.TaskQueueBusy || StopInProgress || concurrentHelper == null)
            {
                return;
            }

            var token = CancellationToken;
            concurrentHelper.Queue(provider => provider.GetRequiredService<IASTaskManager>().CheckTaskQueue<AccountServerTasks>(token));
        }

        /// <inheritdoc />
        public IEnumerable<string> GetRegions()
        {
            using (var db = new StoragePlatformEntities())
            {
                return db.Region.OrderBy(r => r.Name).Select(r => r.Name).ToList();
            }
        }

        /// <inheritdoc />
        public Dictionary<string, string> GetAccountsLastIp()
        {
            using (var db = new StoragePlatformEntities())
            {
                return db.BackupAccount
                    .Where(a => !a.Deleted && a.ClientLastIP != null)
                    .Select(a => new { a.ClientLastIP, a.Guid })
                    .ToList()
                    .GroupBy(a => a.ClientLastIP)
                    .ToDictionary(g => g.Key, g => g.First().Guid);
            }
        }

        /// <summary>
        /// Writes the connection strings of the backup server and report server databases to the configuration
        /// of the program (configure switches CONNECTIONSTRING and CONNECTIONSTRINGREPORTS).
        /// </summary>
        public void SetConnectionStrings(string connectionString, string connectionStringReports)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            SetConnectionString(config, BackupServerKey, connectionString);
            SetConnectionString(config, ReportServerKey, connectionStringReports);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        private static void SetConnectionString(Configuration config, string name, string connectionString)
        {
            var settings = config.ConnectionStrings.ConnectionStrings;
            var existing = settings[name];
            if (existing != null)
            {
                existing.ConnectionString = connectionString;
            }
            else
            {
                settings.Add(new ConnectionStringSettings(name, connectionString));
            }
        }
    }
}
