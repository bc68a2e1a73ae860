using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The base of both service hosts. <see cref="Execute"/> creates the host from its type and either
    /// runs a command-line switch or runs the server: as a Windows service under the service manager,
    /// else in the console until it is stopped. (The service manager's base class exists on Windows
    /// only, so the host hands itself to it there rather than deriving from it.)
    /// </summary>
    public abstract class SPService : Component, ITelemetryInitializer
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>The prefix of a switch that sets one setting: -settings.Name=value.</summary>
        private const string SettingsPrefix = "settings.";

        private ISPServerManager serverManager;
        private SPCommsManager commsManager;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        /// <summary>
        /// The telemetry configuration that every telemetry client of the server uses; nothing is sent
        /// until the settings give a key (<see cref="UpdateTelemetryConfiguration"/>).
        /// </summary>
        public static TelemetryConfiguration TelemetryConfiguration { get; } = new TelemetryConfiguration { DisableTelemetry = true };

        /// <summary>How long to wait for a service to stop or start.</summary>
        public static TimeSpan TimespanToWaitForServices { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>The name of the service instance.</summary>
        public string ServiceName { get; set; }

        /// <summary>The name the service is shown by in the service manager.</summary>
        public string ServiceDisplayName { get; set; }

        /// <summary>The exit code of the process (a <see cref="StartupError"/> when the start failed).</summary>
        public int ExitCode { get; set; }

        /// <summary>The settings of the server that this host runs.</summary>
        protected abstract CommonSettings Settings { get; }

        /// <summary>Registers the factories of the proxies to other servers.</summary>
        protected abstract void InitOutgoingComms();

        /// <summary>Creates the listener of the server.</summary>
        protected abstract SPCommsManager InitIncomingComms();

        /// <summary>Creates the manager of the server's timers and jobs.</summary>
        protected abstract ISPServerManager InitServerManager();

        protected abstract void SaveSettings();

        /// <summary>
        /// Parses the command line and handles it; returns the exit code.
        /// </summary>
        public static int Execute(Type serviceType, string[] args)
        {
            var service = (SPService)Activator.CreateInstance(serviceType);
            return service.Execute(args);
        }

        /// <summary>
        /// -ServiceName= names the instance; -settings.X=value sets settings; -Configure applies the
        /// installer's NAME=VALUE pairs; -? or -help prints the usage; StopAll stops every instance;
        /// -install installs the service;
        /// other switches go to <see cref="HandleCustomParameters"/>. With none handled the server runs.
        /// </summary>
        protected int Execute(string[] args)
        {
            CommandLineContext context;
            try
            {
                context = new CommandLineContext(args);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
                WriteCommandLineUsage();
                return 1;
            }

            string serviceName = context.Parameters["ServiceName"];
            if (!string.IsNullOrEmpty(serviceName))
            {
                ServiceName = serviceName;
            }
            Environment.SetEnvironmentVariable("ServiceName", ServiceName);

            try
            {
                if (ApplySettingsParameters(context))
                {
                    SaveSettings();
                }

                if (context.Parameters.ContainsKey("Configure"))
                {
                    Configure(context);
                    return ExitCode;
                }

                if (context.Parameters.ContainsKey("?") || context.Parameters.ContainsKey("help"))
                {
                    WriteCommandLineUsage();
                    return 0;
                }

                if (context.Parameters.ContainsKey("StopAll"))
                {
                    StopAndUnInstallAllInstances(false);
                    return 0;
                }

                if (context.Parameters.ContainsKey("install"))
                {
                    return Install(context.Parameters["logfile"]);
                }

                if (HandleCustomParameters(context))
                {
                    return ExitCode;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                logger.Error(e, e.Message);
                return 1;
            }

            return Run(context.Parameters.ContainsKey("Restart"));
        }

        /// <summary>
        /// Runs the server: under the Windows service manager when it started the process, else in
        /// the console until Ctrl+C or a stop. A restart stops the installed service first.
        /// </summary>
        private int Run(bool restart)
        {
            bool underServiceManager = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive;
            if (underServiceManager)
            {
                using (var windowsService = new WindowsService(this))
                {
                    ServiceBase.Run(windowsService);
                }

                return ExitCode;
            }

            if (restart && RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && RestartInstalledService())
            {
                return 0;
            }

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                StopServer();
            };
            // A stop request of the system (kill, systemd) stops the server as Ctrl+C does.
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                StopServer();
            });

            try
            {
                StartServer();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return ExitCode != 0 ? ExitCode : 1;
            }

            Console.WriteLine(Resources.Press_CtrlC__to_stop_the_x_service, ServiceName);
            stopped.WaitOne();
            return ExitCode;
        }

        private bool RestartInstalledService()
        {
            try
            {
                using (var controller = new ServiceController(ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimespanToWaitForServices);
                    }

                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimespanToWaitForServices);
                    return true;
                }
            }
            catch (Exception e)
            {
                // No installed service by that name: the server runs in this process instead.
                logger.Debug(e, "Could not restart service {0}", ServiceName);
                return false;
            }
        }

        /// <summary>The host as the Windows service manager runs it.</summary>
        private sealed class WindowsService : ServiceBase
        {
            private readonly SPService service;

            public WindowsService(SPService service)
            {
                this.service = service;
                ServiceName = service.ServiceName;
            }

            protected override void OnStart(string[] args)
            {
                try
                {
                    service.StartServer();
                }
                finally
                {
                    ExitCode = service.ExitCode;
                }
            }

            protected override void OnStop()
            {
                service.StopServer();
                ExitCode = service.ExitCode;
            }
        }

        /// <summary>
        /// Starts the outgoing comms, the server manager and then the listeners. A startup error stops
        /// the start and becomes the exit code.
        /// </summary>
        private void StartServer()
        {
            try
            {
                // The host adds its role to each telemetry item, sent with the keys of its settings.
                if (!TelemetryConfiguration.TelemetryInitializers.Contains(this))
                {
                    TelemetryConfiguration.TelemetryInitializers.Add(this);
                }

                UpdateTelemetryConfiguration(Settings, TelemetryConfiguration);

                InitOutgoingComms();

                serverManager = InitServerManager();
                StartupError error = serverManager.Start();
                if (error != StartupError.OK)
                {
                    throw new StartupException(error);
                }

                commsManager = InitIncomingComms();
                commsManager.Start();
            }
            catch (StartupException e)
            {
                ExitCode = (int)e.Error;
                logger.Fatal(e.Message);
                StopServer();
                throw;
            }
        }

        private void StopServer()
        {
            try
            {
                serverManager?.Stopping();
                commsManager?.Stop();
                serverManager?.Stop();
            }
            catch (Exception e)
            {
                logger.Error(e, e.Message);
            }
            finally
            {
                commsManager = null;
                serverManager = null;
                stopped.Set();
            }
        }

        /// <summary>
        /// Sets each -settings.Name=value on the settings; true when any was given.
        /// </summary>
        private bool ApplySettingsParameters(CommandLineContext context)
        {
            bool any = false;
            // -UpdateSettings takes its Settings.Name=value switches for the accounts' settings files, not the server's.
            if (context.Parameters.ContainsKey("UpdateSettings"))
            {
                return false;
            }

            foreach (string key in context.Parameters.Keys.Cast<string>().ToList())
            {
                if (key.StartsWith(SettingsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    SetSetting(key.Substring(SettingsPrefix.Length), context.Parameters[key]);
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Sets a setting by its property name (any case) from its text form; protected settings are
        /// opened for this one assignment.
        /// </summary>
        protected void SetSetting(string name, string value)
        {
            CommonSettings settings = Settings;
            PropertyDescriptor property = TypeDescriptor.GetProperties(settings).Cast<PropertyDescriptor>()
                .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !p.IsReadOnly);
            if (property == null)
            {
                throw new ArgumentException("Unknown setting " + name);
            }

            object converted;
            if (property.PropertyType == typeof(List<string>))
            {
                converted = (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            }
            else if (property.PropertyType == typeof(bool) && value == null)
            {
                converted = true;
            }
            else
            {
                converted = property.Converter.ConvertFromInvariantString(value ?? string.Empty);
            }

            bool allowProtectedSet = settings.AllowProtectedSet;
            settings.AllowProtectedSet = true;
            try
            {
                property.SetValue(settings, converted);
            }
            finally
            {
                settings.AllowProtectedSet = allowProtectedSet;
            }

            Console.WriteLine("Setting {0}...<<OK>>", property.Name);
        }

        /// <summary>
        /// Applies the installer's NAME=VALUE pairs that name a setting, then saves the settings.
        /// </summary>
        protected virtual void Configure(CommandLineContext context)
        {
            foreach (string key in context.Parameters.Keys.Cast<string>().ToList())
            {
                if (key.Equals("Configure", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("ServiceName", StringComparison.OrdinalIgnoreCase) ||
                    key.StartsWith(SettingsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    SetSetting(key, context.Parameters[key]);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Setting {0}...<<Failed>> {1}", key, e.Message);
                }
            }

            SaveSettings();
        }

        /// <summary>
        /// Handles the host's own switches; true when one was handled and the server must not run.
        /// </summary>
        protected virtual bool HandleCustomParameters(CommandLineContext context)
        {
            return false;
        }

        protected virtual void WriteCommandLineUsage()
        {
            string exe = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine("Usage: {0} [-ServiceName=name] [-switch[=value] ...]", exe);
            Console.WriteLine("(no switch)\t\tRuns the server until it is stopped");
            Console.WriteLine("-ServiceName=name\tNames the service instance");
            Console.WriteLine("-Configure NAME=VALUE ...\n\t\tWrites the settings named by NAME and saves them");
            Console.WriteLine("-settings.Name=value\tSets one setting and saves the settings");
            Console.WriteLine("-Restart\t\tRestarts the service");
            Console.WriteLine("StopAll\t\t\tStops every service instance of this program");
            Console.WriteLine("-?\t\t\tShows this text");
        }

        /// <summary>
        /// Reads a line from the console without showing it.
        /// </summary>
        protected string ReadKeySecurely()
        {
            var text = new StringBuilder();
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    return text.ToString();
                }

                if (key.Key == ConsoleKey.Backspace)
                {
                    if (text.Length > 0) text.Length--;
                }
                else if (key.KeyChar != '\0')
                {
                    text.Append(key.KeyChar);
                }
            }
        }

        /// <summary>
        /// Adds the server's role and version to each telemetry item.
        /// </summary>
        public virtual void Initialize(ITelemetry telemetry)
        {
            if (telemetry.Context == null)
            {
                return;
            }

            telemetry.Context.Component.Version = Globals.Version?.ToString();
            if (string.IsNullOrEmpty(telemetry.Context.Cloud.RoleInstance))
            {
                telemetry.Context.Cloud.RoleInstance = ServiceName;
            }
        }

        /// <summary>
        /// Applies the telemetry settings: telemetry is sent only when it is enabled and a key is set.
        /// </summary>
        public static void UpdateTelemetryConfiguration(CommonSettings settings, TelemetryConfiguration configuration)
        {
            string key = string.IsNullOrEmpty(settings.CustomInstrumentationKey) ? settings.InstrumentationKey : settings.CustomInstrumentationKey;
            configuration.DisableTelemetry = !settings.InstrumentationEnabled || string.IsNullOrEmpty(key);
            if (!string.IsNullOrEmpty(key))
            {
                configuration.ConnectionString = "InstrumentationKey=" + key;
            }
        }

        /// <summary>
        /// Sends the log from the given level on as telemetry traces.
        /// </summary>
        public static void AddAppInsightsLogTarget(NLog.LogLevel minLevel)
        {
            var config = NLog.LogManager.Configuration ?? new LoggingConfiguration();
            var target = new MethodCallTarget("AppInsights", (info, parameters) =>
            {
                if (TelemetryConfiguration.DisableTelemetry)
                {
                    return;
                }

                new Microsoft.ApplicationInsights.TelemetryClient(TelemetryConfiguration).TrackTrace(info.FormattedMessage);
            });
            config.AddRule(minLevel, NLog.LogLevel.Fatal, target);
            NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// Stops every installed service that runs this program, and with uninstall also removes it.
        /// Services exist only on Windows.
        /// </summary>
        public static void StopAndUnInstallAllInstances(bool uninstall)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            var locator = new ServiceLocator(Path.GetFileName(Environment.ProcessPath));
            while (locator.Locate())
            {
                try
                {
                    if (locator.Controller.Status != ServiceControllerStatus.Stopped)
                    {
                        Console.WriteLine("Stopping service " + locator.ServiceName);
                        locator.Controller.Stop();
                        locator.Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimespanToWaitForServices);
                    }

                    if (uninstall)
                    {
                        Console.WriteLine("Removing service " + locator.ServiceName);
                        ServiceControl.DeleteService(locator.ServiceName);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Could not stop service {0}", locator.ServiceName);
                }
            }
        }

        /// <summary>
        /// Installs this program as the service named by -ServiceName through the Windows service
        /// manager, and writes the outcome to the log file; elsewhere there is no such manager.
        /// </summary>
        private int Install(string logFile)
        {
            string message;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ExitCode = ServiceControl.CreateService(ServiceName, "\"" + Environment.ProcessPath + "\" -ServiceName=" + ServiceName) ? 0 : 1;
                message = (ExitCode == 0 ? "Installed service " : "Could not install service ") + ServiceName;
            }
            else
            {
                ExitCode = 1;
                message = "Installing the service " + ServiceName + " needs the Windows service manager";
            }

            Console.WriteLine(message);
            if (!string.IsNullOrEmpty(logFile))
            {
                File.AppendAllText(logFile, message + Environment.NewLine);
            }

            return ExitCode;
        }

        /// <summary>
        /// Starts every installed service that runs this program.
        /// </summary>
        public static void StartAllInstances()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            var locator = new ServiceLocator(Path.GetFileName(Environment.ProcessPath));
            while (locator.Locate())
            {
                try
                {
                    Console.WriteLine("Starting service " + locator.ServiceName);
                    locator.Controller.Start();
                    locator.Controller.WaitForStatus(ServiceControllerStatus.Running, TimespanToWaitForServices);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Could not start service {0}", locator.ServiceName);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stopped.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
