/*
 * Provides the shared lifecycle of a server manager. Starting validates the edition, folders and
 * admin password, and logs host details. Start launches a dedicated timer thread, and Stop or
 * Stopping cancel work through the shared server status. The timer thread aligns to whole seconds
 * and calls OnSecondTimer on every tick. It also queues short, minute and hourly callbacks through
 * the concurrency helper, which resolves ISPTimerCallbacks from the service provider. Busy flags
 * in the server status, checked both before and inside a lock, stop a callback from being queued
 * again while it is marked busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Resources = Garmevan.StoragePlatform.Common.Properties.Resources;
using Garmevan.StoragePlatform.Common.Structs;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Diagnostics;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    ///     Functionality that is used by al server managers
    /// </summary>
    public abstract class SPServerManager : ISPServerManager
    {
        /// <summary>
        /// Runs once per process, before the type is first used. It adds ServerCertificateHelper's
        /// validation callback to ServicePointManager and enables TLS 1.0, 1.1 and 1.2. Both
        /// settings are process-wide and affect every ServicePointManager-based connection, not
        /// only this class.
        /// </summary>
        static SPServerManager()
        {
            ServicePointManager.ServerCertificateValidationCallback +=
                ServerCertificateHelper.OnServerCertificateValidation;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Each manager instance gets its own telemetry client, built from the service-wide
        /// configuration.
        /// </summary>
        protected readonly TelemetryClient TelemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);
        /// <summary>
        /// Static, so one watcher is shared by all managers; Stop disables its events before
        /// disposing it, and only when it has been assigned.
        /// </summary>
        protected static FileSystemWatcher TaskQueueWatcher;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by DoShortTimer and DoHourTimer, so short-interval and hourly queuing never run
        /// at the same moment; the minute timer uses its own lock.
        /// </summary>
        private static object hourTimerLock = new object();
        private static object minuteTimerLock = new object();

        private readonly IExitSignalTimer _exitSignalTimer;
        /// <summary>
        /// Static and overwritten by every constructor, so all instances read the status passed to
        /// the most recently constructed manager. Before any construction it is the ServerStatus
        /// singleton.
        /// </summary>
        private static IServerStatus _serverStatus = ServerStatus.Instance;

        /// <summary>
        /// Cleared only when Starting rejects the edition; Stop then skips writing the settings
        /// back.
        /// </summary>
        private bool saveSettings = true;

        protected SPServerManager(IExitSignalTimer exitSignalTimer, IServerStatus serverStatus, IServiceProvider serviceProvider, ISPConcurrentHelper concurrentHelper)
        {
            _serverStatus = serverStatus;
            _exitSignalTimer = exitSignalTimer;
            ServiceProvider = serviceProvider;
            ConcurrentHelper = concurrentHelper;
        }

        /// <summary>
        ///     Gets the logger.
        /// </summary>
        /// <value>
        ///     The logger.
        /// </value>
        protected abstract ILogger Logger { get; }

        protected DateTime StartTime
        {
            get { return _serverStatus.StartTime; }
        }

        protected string ServerName
        {
            get { return _serverStatus.ServerName; }
            // Writes straight into the shared status, so every reader of that status sees the name
            // set by Starting.
            private set { _serverStatus.ServerName = value; }
        }

        protected bool StopInProgress
        {
            get { return _serverStatus.StopInProgress; }
        }

        protected CancellationToken CancellationToken
        {
            get { return _serverStatus.CancellationToken; }
        }

        private static string DotNetVersion { get; set; }

        private static int DotNetRelease { get; set; }

        private ISPSettingsHelper GetSettingsHelper()
        {
            return ServiceProvider.GetRequiredService<ISPSettingsHelper>();
        }

        /// <summary>
        /// Runs TimerCallback on its own foreground thread, named after the concrete manager type
        /// plus " Timer"; the thread lives until the loop in TimerCallback ends.
        /// </summary>
        protected void StartTimer()
        {
            // Don't use timer class or Task.Run to minimize impact on other threads.
            var timerThread = new Thread(TimerCallback) {Name = GetType().Name + " Timer"};
            timerThread.Start();
        }

        /// <summary>
        /// Drives all periodic work. After aligning to a second boundary it ticks once per second:
        /// on a new minute it queues the minute callback, logs the uptime line at :00 and queues
        /// hourly work at the configured minute. Every tick runs the second timer, and every tenth
        /// tick or so it tries the short timer.
        /// </summary>
        private void TimerCallback(object state)
        {
            var now = DateTime.Now;

            // Waits 2000 ms minus the current millisecond so the first tick lands on a whole
            // second: a start at .300 past a second waits 1700 ms. A true result ends the thread
            // before any work runs.
            if (_exitSignalTimer.WaitOne(2000 - now.Millisecond))
            {
                // Make sure we don't start doing stuff just as the service is shutting down.
                return;
            }

            var dayTime = now.TimeOfDay;
            // Read from the time before the initial wait, so if that wait crosses a minute
            // boundary, the first tick already counts as a new minute.
            var minutes = dayTime.Minutes;
            var stopWatch = new Stopwatch();
            // Starts at 5 so the first short-timer attempt comes on the fifth tick (count 6, 7, 8,
            // 9, 10) rather than the tenth.
            var shortTimerCount = 5;

            // Each pass is one tick. The loop ends when a stop is in progress or the exit wait
            // returns true. The wait is 1000 ms minus this tick's elapsed time, floored at 50 ms:
            // 300 ms of work gives a 700 ms wait, and 1200 ms gives 50 ms.
            do
            {
                shortTimerCount++;

                // Wait until full second, so all checks are done quickly after 1 second.
                stopWatch.Restart();
                now = DateTime.Now;
                dayTime = now.TimeOfDay;

                // Only the minute field is compared, so this fires once per clock minute whatever
                // the hour.
                if (minutes != dayTime.Minutes)
                {
                    minutes = dayTime.Minutes;

                    // Also checked inside DoMinuteTimer; a minute callback still marked busy makes
                    // this minute's run be skipped, not delayed.
                    if (!_serverStatus.MinuteTimerBusy)
                    {
                        DoMinuteTimer(dayTime);
                    }

                    // At the top of each hour the uptime line is logged, at Info at midnight and
                    // at Debug otherwise, and only when that level is enabled.
                    if (minutes == 0)
                    {
                        var level = dayTime.Hours == 0 ? LogLevel.Info : LogLevel.Debug;

                        if (Logger.IsEnabled(level))
                        {
                            LogFirstLine(level);
                        }
                    }

                    // Hourly tasks run once per hour at the configured minute rather than at :00;
                    // if the previous run is still busy, this hour is skipped.
                    if (minutes == Globals.BaseSettings.MinuteToRunHourlyTasks && !_serverStatus.HourTimerBusy)
                    {
                        DoHourTimer(dayTime);
                    }
                }

                // Runs synchronously on the timer thread every tick, so slow OnSecondTimer work
                // delays the next tick.
                DoSecondTimer(dayTime);

                // Once the count reaches 10 it stays there until DoShortTimer returns true, so a
                // refused attempt is retried on every following tick. After a success, the next
                // attempt comes ten ticks later.
                if (shortTimerCount >= 10 && DoShortTimer(dayTime))
                {
                    // If short timer call joins an existing active call for the same server, it will return false so that the count continues till the next server tick.
                    shortTimerCount = 0;
                }

                // Wait till next :00.
            } while (!StopInProgress && !_exitSignalTimer.WaitOne((int) Math.Max(1000 - stopWatch.ElapsedMilliseconds, 50)));
        }

        /// <summary>
        /// Runs the subclass's per-second work and logs any exception at Debug, so one failing tick
        /// does not end the timer thread.
        /// </summary>
        private void DoSecondTimer(TimeSpan time)
        {
            try
            {
                OnSecondTimer(time);
            }
            catch (Exception e)
            {
                Logger.Debug(e, e.GetType().Name + " in second interval timer");
            }
        }

        /// <summary>
        /// Returns true only when a short-timer callback was queued. It refuses while either the
        /// short flag or the hourly flag is set, so short work is not queued during a flagged
        /// hourly run.
        /// </summary>
        private bool DoShortTimer(TimeSpan time)
        {
            if (_serverStatus.ShortTimerBusy || _serverStatus.HourTimerBusy)
            {
                return false;
            }

            // Double-checked: the unlocked test above skips the lock in the common busy case, and
            // this test inside the lock stops two callers that both passed it from queuing twice.
            lock (hourTimerLock)
            {
                if (_serverStatus.ShortTimerBusy || _serverStatus.HourTimerBusy)
                {
                    return false;
                }

                // Set before queuing so the callback cannot be queued again. On success this
                // method leaves it set; it clears it only when queuing throws.
                _serverStatus.ShortTimerBusy = true;

                try
                {
                    // The lambda resolves ISPTimerCallbacks from the provider the helper passes in
                    // and hands it the tick's time of day.
                    ConcurrentHelper.Queue((provider, t) => provider.GetRequiredService<ISPTimerCallbacks>().ShortTimerCallback(t), time);
                    return true;
                }
                catch (Exception e)
                {
                    _serverStatus.ShortTimerBusy = false;
                    Logger.Debug(e, e.GetType().Name + " in short interval timer");
                    return false;
                }
            }
        }

        /// <summary>
        /// Called on the timer thread once per tick with the current time of day; DoSecondTimer
        /// catches and logs its exceptions.
        /// </summary>
        protected abstract void OnSecondTimer(TimeSpan timeOfDay);

        /// <summary>
        /// Queues a minute callback for the current time outside the regular tick, under the same
        /// busy check.
        /// </summary>
        public void DoMinuteTimer()
        {
            DoMinuteTimer(DateTime.Now.TimeOfDay);
        }

        /// <summary>
        /// Same double-checked pattern as DoShortTimer, but under its own lock and with no result;
        /// a set busy flag simply skips this run.
        /// </summary>
        private void DoMinuteTimer(TimeSpan time)
        {
            if (_serverStatus.MinuteTimerBusy)
            {
                return;
            }

            lock (minuteTimerLock)
            {
                if (_serverStatus.MinuteTimerBusy)
                {
                    return;
                }

                _serverStatus.MinuteTimerBusy = true;

                try
                {
                    ConcurrentHelper.Queue((provider, t) => provider.GetRequiredService<ISPTimerCallbacks>().MinuteTimerCallback(t), time);
                }
                catch (Exception e)
                {
                    // Cleared on failure so the next minute can try again instead of staying
                    // blocked.
                    _serverStatus.MinuteTimerBusy = false;
                    Logger.Debug(e, e.GetType().Name + " in minute timer");
                }
            }
        }

        /// <summary>
        /// Shares hourTimerLock with DoShortTimer but does not check ShortTimerBusy, so an hourly
        /// run can be queued while a short callback is still marked busy.
        /// </summary>
        private void DoHourTimer(TimeSpan time)
        {
            if (_serverStatus.HourTimerBusy)
            {
                return;
            }

            lock (hourTimerLock)
            {
                if (_serverStatus.HourTimerBusy)
                {
                    return;
                }

                _serverStatus.HourTimerBusy = true;

                try
                {
                    ConcurrentHelper.Queue((provider, t) => provider.GetRequiredService<ISPTimerCallbacks>().HourTimerCallback(t), time);
                }
                catch (Exception e)
                {
                    _serverStatus.HourTimerBusy = false;
                    Logger.Debug(e, e.GetType().Name + " in hourly timer");
                }
            }
        }

        /// <summary>
        /// Runs startup checks in order and returns the first failure, skipping every later step.
        /// An invalid edition returns before any folder or password check, and a new server GUID is
        /// saved before the admin password is checked. Along the way it logs version, build
        /// configuration, hardware and storage options.
        /// </summary>
        protected StartupError Starting(string serverName, CommonSettings settings)
        {
            ServerName = serverName;
            _serverStatus.LoggerName = Logger.Name;

            Logger.Info(Resources.Starting_x_version_y, serverName, Globals.Version);

            Logger.Info(Resources.Net_Framework_version_x, RuntimeInformation.FrameworkDescription);

            // Besides failing startup, this edition turns off the settings save in Stop.
            if (settings.Edition == "Renvinex")
            {
                saveSettings = false;

                return StartupError.InvalidEdition;
            }

            // Installed framework versions are read and logged only on .NET Framework runtimes.
            if (RuntimeInformation.FrameworkDescription.Contains(".NET Framework"))
            {
                LogDotNetVersion();
            }

            // The Windows event log exists on Windows only.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                EventLog.WriteEntry("Application", Resources.Starting_x_version_y.FormatWith(serverName, Globals.Version), EventLogEntryType.Information);

            // Null when there is no managed entry assembly; each configuration attribute found is
            // logged.
            object[] configAttr = Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false);
            if (configAttr != null && configAttr.Length > 0)
            {
                foreach (AssemblyConfigurationAttribute attribute in configAttr)
                {
                    Logger.Info("Build Configuration: {0}", attribute.Configuration);
                }
            }

            // Check if event queue directory exists and we have permissions
            if (!CheckFolder(nameof(Globals.BaseSettings.EventQueuePath), Globals.BaseSettings.EventQueuePath))
            {
                return StartupError.DataDriveError;
            }

            // A missing GUID is created once and written with SaveSettings(true); otherwise the
            // existing settings go out through SendSettingsToAS. AllowProtectedSet is on only
            // around the assignment.
            if (Formatting.IsNullOrEmpty(settings.ServerGuid))
            {
                // Add Guid used to identify server to Analytics Service and other services.
                settings.AllowProtectedSet = true;
                settings.ServerGuid = Guid.NewGuid().ToString();
                settings.AllowProtectedSet = false;
                GetSettingsHelper().SaveSettings(true);
            }
            else
            {
                GetSettingsHelper().SendSettingsToAS();
            }
            Logger.Info(Resources.Unique_Server_ID_x, settings.ServerGuid);

            // An empty or null admin password stops startup, with a message naming the settings
            // file and giving a sample element.
            if (string.IsNullOrEmpty(settings.AdminPass))
            {
                Logger.ProperError(Resources.The_admin_password_is_not_set, Resources.The_AdminPass_element_in_your_x_file_does_not_have_a_value.FormatWith(SettingsManager.SettingsFilePath), Resources.AdminPass_element_sample);
                return StartupError.NoPasswordError;
            }

            if (!CheckFolder(nameof(settings.TaskQueuePath), settings.TaskQueuePath))
            {
                return StartupError.DataDriveError;
            }

            long memSize = ComputerInfo.TotalPhysicalMemory;

            Logger.Info(Resources.Processor + ComputerInfo.GetProcessorDescription());
            // Shown in whole gibibytes after rounding, so a total of 15.6 GiB logs as 16 GB.
            Logger.Info(Resources.Memory + Math.Round(memSize / (decimal) Globals.OneGibibyte) + " GB");
            Logger.Info(Resources.Platform + OSInfo.GetPlatformDescription());
            Logger.Info(Resources.Concurrency_is + (Concurrent.ConcurrencyDisabled ? Resources.disabled : Resources.enabled));
            Logger.Debug("Use unbuffered reads = {0}; Use unbuffered writes = {1}; Write through cache = {2}",
                Storage.UseUncachedReads, Storage.UseUncachedWrites, Storage.WriteThroughCache);

            // A ThreadPoolMaxThreads of 0 sizes the pool from memory at half the mebibyte count:
            // 16384 MiB gives 8192 threads. A failure is logged at Debug and startup continues.
            if (settings.ThreadPoolMaxThreads == 0)
            {
                try
                {
                    int value = (int) (memSize/Globals.OneMibibyte*50/100);
                    Logger.Debug("Setting max threadpool threads to {0}", value);
                    CommonSettings.SetMaxThreadPoolThreads(value);
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Unable to set max threadpool threads: " + e.Message);
                }
            }

            return StartupError.OK;
        }

        /// <summary>
        /// Logs every installed .NET version at Debug, then reports the entry named v4\Full. A
        /// release of 0 or less skips that report.
        /// </summary>
        private void LogDotNetVersion()
        {
            IDotNetVersionsHelper dotNetVersionsHelper = ServiceProvider.GetRequiredService<IDotNetVersionsHelper>();

            List<DotNetVersion> versions = dotNetVersionsHelper.GetDotNetVersions();
            foreach (var version in versions)
            {
                Logger.Debug("Installed .Net Version: {1} SP {2}, release {3} ({0})", version.name, version.version, version.sp, version.release);
            }

            var netVer = versions.FirstOrDefault(dnv => dnv.name.SameText(@"v4\Full"));
            if (netVer.release > 0)
            {
                DotNetVersion = GetDotNetVersionFromReleaseKey(netVer.release);
                DotNetRelease = netVer.release;
                Logger.Info(".Net version {0} ({1})", DotNetVersion, netVer.release);

                // This release range is the one GetDotNetVersionFromReleaseKey maps to 4.5.2.
                if (379893 <= netVer.release && netVer.release < 393295)
                {
                    Logger.Warn(".NET 4.5.2 on this server should be upgraded to .NET 4.6 or newer. See http://bit.ly/1WEeTYb for details.");
                }
            }
        }

        /// <summary>
        /// Walks three levels under SOFTWARE\Microsoft\Updates in the 64-bit registry view: update
        /// groups whose names mention .NET Framework or start with KB, their updates, and each
        /// update's packages. Any key that cannot be opened is skipped.
        /// </summary>
        private void LogDotNetUpdates()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var windowsUpdates = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Updates", false))
            {
                if (windowsUpdates == null)
                {
                    return;
                }

                bool anyDotNetUpdates = false;
                string[] winUpdates = windowsUpdates.GetSubKeyNames();
                foreach (string winUpdate in winUpdates)
                {
                    if (winUpdate.Contains(".NET Framework") || winUpdate.StartsWith("KB") || winUpdate.Contains(".NETFramework"))
                    {
                        using (var rKey = windowsUpdates.OpenSubKey(winUpdate, false))
                        {
                            if (rKey == null)
                            {
                                continue;
                            }

                            string[] updates = rKey.GetSubKeyNames();
                            foreach (string update in updates)
                            {
                                using (var updateKey = rKey.OpenSubKey(update, false))
                                {
                                    if (updateKey == null)
                                    {
                                        continue;
                                    }

                                    string[] packages = updateKey.GetSubKeyNames();
                                    foreach (string package in packages)
                                    {
                                        using (var packageKey = updateKey.OpenSubKey(package, false))
                                        {
                                            if (packageKey == null)
                                            {
                                                continue;
                                            }

                                            // PackageName is preferred; Description is read only
                                            // when PackageName is empty or absent.
                                            string description = (string) packageKey.GetValue("PackageName", String.Empty);
                                            if (description.IsNullOrEmpty())
                                            {
                                                description = (string) packageKey.GetValue("Description", String.Empty);
                                            }

                                            // The header is written once, just before the first
                                            // package line.
                                            if (!anyDotNetUpdates)
                                            {
                                                Logger.Info("Installed .Net Updates:");
                                                anyDotNetUpdates = true;
                                            }
                                            Logger.Info("    {0} {1}", package, description);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached without a header when no matching package key was found, including when
                // every group was empty.
                if (!anyDotNetUpdates)
                {
                    Logger.Info("There are no .Net Updates installed");
                }
            }
        }

        /// <summary>
        /// Logs uptime as now minus the start time in local time, together with server name,
        /// version, host, public port and the ServiceName environment variable.
        /// </summary>
        public virtual void LogFirstLine(LogLevel uptimeLevel)
        {
            DateTime serverStart = StartTime.ToLocalTime();

            Logger.Log(uptimeLevel,
                Resources.x_version_y_has_been_running_for_z_started_on_d_at_t,
                ServerName, Globals.Version, Dates.TimePeriod(DateTime.Now - serverStart), serverStart.ToLongDateString(), serverStart.ToLongTimeString(), Globals.Host,
                Globals.BaseSettings.PublicPort, Environment.GetEnvironmentVariable("ServiceName"));
        }

        /// <summary>
        /// Cancels active requests and timers through the shared status and logs any
        /// AggregateException at Debug without rethrowing it. Unlike Stop, it neither saves
        /// settings nor stops the exit timer.
        /// </summary>
        public virtual void Stopping()
        {
            // Cancel all active requests and timers.
            try
            {
                _serverStatus.Stop();
            }
            catch (AggregateException e)
            {
                Logger.Debug(e, e.Message);
            }
        }

        /// <summary>
        /// Only starts the timer thread and always returns OK; overrides can add their own startup
        /// work.
        /// </summary>
        public virtual StartupError Start()
        {
            StartTimer();

            return StartupError.OK;
        }

        /// <summary>
        /// Starts the current executable with -Restart and adds -ServiceName when that environment
        /// variable is set: ServiceName=Store gives "-Restart -ServiceName=Store".
        /// </summary>
        public void Restart()
        {
            string restartScript = Formatting.CombinePath(Globals.BaseSettings.ScriptPath, "Restart");

            string arguments = "-Restart";

            string serviceName = Environment.GetEnvironmentVariable("ServiceName");
            if (!Formatting.IsNullOrEmpty(serviceName))
            {
                arguments += " -ServiceName=" + serviceName;
                Logger.Warn(Resources.Restarting_service_x, serviceName);
            }
            else
            {
                Logger.Warn(Resources.Restarting_service);
            }

            string processPath = Environment.ProcessPath;
            Process.Start(processPath, arguments);
        }

        /// <summary>
        /// Shutdown order: the task queue watcher stops raising events before it is disposed, then
        /// the status and the exit timer are stopped. Settings are saved last, unless Starting
        /// rejected the edition.
        /// </summary>
        public virtual void Stop()
        {
            Logger.Info(Resources.x_shutting_down, ServerName);

            if (TaskQueueWatcher != null)
            {
                TaskQueueWatcher.EnableRaisingEvents = false;
                TaskQueueWatcher.Dispose();
            }

            _serverStatus.Stop();
            _exitSignalTimer.StopTimer();

            if (saveSettings)
            {
                GetSettingsHelper().SaveSettings();
            }
        }

        /// <summary>
        /// Checks thresholds from highest to lowest, so the first match wins. 394802 is at least
        /// 394748 and returns 4.6.2, and keys 461808 to 461814 return 4.7.2. A key above 461814,
        /// such as 461900, returns "4.7.2+ (461900)", and anything below 378389 returns "&lt; 4.5".
        /// </summary>
        private static string GetDotNetVersionFromReleaseKey(int releaseKey)
        {
            if (releaseKey > 461814)
            {
                return "4.7.2+ (" + releaseKey.ToInvariantString() + ")";
            }
            if (releaseKey >= 461808)
            {
                return "4.7.2";
            }
            if (releaseKey >= 461308)
            {
                return "4.7.1";
            }
            if (releaseKey >= 460798)
            {
                return "4.7";
            }
            if (releaseKey >= 394748)
            {
                return "4.6.2";
            }
            if (releaseKey >= 394254)
            {
                return "4.6.1";
            }
            if (releaseKey >= 393295)
            {
                return "4.6";
            }
            if (releaseKey >= 379893)
            {
                return "4.5.2";
            }
            if (releaseKey >= 378675)
            {
                return "4.5.1";
            }
            if (releaseKey >= 378389)
            {
                return "4.5";
            }
            return "< 4.5";
        }

        /// <summary>
        /// Returns true for an empty or null path, so an unset element passes. Otherwise it returns
        /// false only when VerifyFolderAccessibility throws, after logging an error that names the
        /// element and the settings file.
        /// </summary>
        protected bool CheckFolder(string elementName, string folder)
        {
            if (!string.IsNullOrEmpty(folder))
            {
                try
                {
                    folder.VerifyFolderAccessibility(null);

                    Logger.Info(elementName + " = " + folder);
                }
                catch (Exception e)
                {
                    Logger.ProperErrorException(string.Format(Resources.The_x_is_invalid_or_the_service_account_does_not_have_rights_to_the_folder, elementName),
                        Resources.Check_that_the_x_element_in_the_y_file_has_a_valid_path.FormatWith(elementName, SettingsManager.SettingsFilePath), e);

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Queues the timer callbacks; each queued delegate receives a service provider and the
        /// time of day.
        /// </summary>
        private ISPConcurrentHelper ConcurrentHelper { get; }

        private IServiceProvider ServiceProvider { get; }
    }
}
