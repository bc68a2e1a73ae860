using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

using Microsoft.Extensions.DependencyInjection;

using Renvinex.Utilities.Settings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// ASManager as the account server starts it: its timer drives the housekeeper (ASHouseKeeper), which finds work in
    /// the task queue, and the manager then runs the queue (ASTaskManager). The container holds the registrations of
    /// AddAccountServerServices (001) that these classes use.
    /// </summary>
    [Collection("Task queue")]
    public class ASManagerTests : DatabaseTestBase
    {
        private static ServiceProvider BuildContainer()
        {
            var services = new ServiceCollection();
            services.AddSingleton(s => ASGlobals.Settings);
            services.AddSingleton<IServerStatus>(s => ServerStatus.Instance);
            services.AddSingleton<IExitSignalTimer>(s => ExitSignalTimer.Instance);
            services.AddSingleton<ASManager>();
            services.AddScoped<ISPServerManager>(s => s.GetRequiredService<ASManager>());
            services.AddScoped<ISPTimerCallbacks, SPTimerCallbacks>();
            services.AddScoped<IASHouseKeeper, ASHouseKeeper>();
            services.AddScoped<ISPHouseKeeper>(s => s.GetRequiredService<IASHouseKeeper>());
            services.AddScoped<ISPTelemetryHelper, ASTelemetryHelper>();
            services.AddSingleton<IASConcurrentHelper, ASConcurrentHelper>();
            services.AddSingleton<ISPConcurrentHelper>(s => s.GetRequiredService<IASConcurrentHelper>());
            services.AddScoped<ISPSettingsHelper, ASSettingsHelper>();
            services.AddScoped<IDBManager, DBManager>();
            services.AddSingleton<ISPServiceApiFactory>(s => SPServiceApiFactory.Instance);
            services.AddScoped<StoragePlatformEntities>();
            services.AddSingleton<ILegacyMapper>(s => LegacyMapper.Instance);
            services.AddScoped<IASTaskManager, ASTaskManager>();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void StartsAndItsTimerRunsTheHousekeepingTick()
        {
            FirstStart();
            SettingsManager.SettingsFolder = Path.Combine(Path.GetTempPath(), "sp-as-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(SettingsManager.SettingsFolder);
            ASGlobals.Settings.AllowProtectedSet = true;
            ASGlobals.Settings.AdminPass = "admin password";
            ASGlobals.Settings.AllowProtectedSet = false;

            using (var container = BuildContainer())
            {
                var manager = container.GetRequiredService<ASManager>();
                Assert.Equal(StartupError.OK, manager.Start());
                try
                {
                    // The first pass over the (empty) queue, which the start asks for, is done first.
                    var clock = Stopwatch.StartNew();
                    while ((SPTaskManager.NewTasksQueued || SPTaskManager.TaskQueueBusy) && clock.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        Thread.Sleep(100);
                    }
                    Assert.False(SPTaskManager.NewTasksQueued);

                    // A file in the queue is found by the housekeeping tick; the run of the queue that follows drops
                    // it, as it names no task.
                    var probe = Path.Combine(ASGlobals.Settings.TaskQueuePath, "probe.NoSuchTask");
                    File.WriteAllText(probe, string.Empty);
                    clock.Restart();
                    while (File.Exists(probe) && clock.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        Thread.Sleep(200);
                    }
                    Assert.False(File.Exists(probe));
                }
                finally
                {
                    manager.Stop();
                }
            }
        }
    }
}
