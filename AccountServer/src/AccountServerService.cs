/*
 * Runs the AccountServer as a service built on SPService, and wires its settings, incoming and
 * outgoing comms and server manager through a dependency-injection container. Main builds the
 * provider and a scope, stores the scope's provider in a static field, then hands control to
 * Execute. The overrides resolve ASCommsManager, IDBManager and ASManager from that stored
 * provider, so they depend on Main's scope still being open. HandleCustomParameters runs
 * maintenance switches: database removal and reset, settings-folder removal, recovery, manual
 * activation and event export. Configure copies installer parameters into ASGlobals.Settings and
 * saves them.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.ServiceProcess;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using static Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.AccountServerService
{
    public class AccountServerService : SPService
    {
        /// <summary>
        /// Set once in Main from the scope's provider and read by every method that resolves a
        /// service. It is null before Main runs, and the services it hands out are disposed once
        /// Main's using blocks end.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        private System.ComponentModel.IContainer components;

        public AccountServerService()
        {
            this.InitializeComponent();
        }

        public static int Main(string[] args)
        {
            // The provider and the scope are disposed only after Execute returns, so scoped
            // services resolved during the run live for the whole process.
            using (var serviceProvider = CreateServiceProvider())
            using (var scope = serviceProvider.CreateScope())
            {
                _serviceProvider = scope.ServiceProvider;

                // Execute's return value becomes the process exit code.
                return Execute(typeof(AccountServerService), args);
            }
        }

        static ServiceProvider CreateServiceProvider()
        {
            // Configure the AS service provider.
            var collection = new ServiceCollection();
            // This registration must cover every type resolved later with GetRequiredService,
            // because that call throws InvalidOperationException for an unregistered type.
            collection.AddAccountServerServices();
            return collection.BuildServiceProvider();
        }

        protected override CommonSettings Settings
        {
            get { return ASGlobals.Settings; }
        }

        protected override void InitOutgoingComms()
        {
            ASProxyFactory.RegisterProxyFactory();
        }

        protected override SPCommsManager InitIncomingComms()
        {
            // A null or empty activation key raises StartupException before any comms manager is
            // resolved.
            if (string.IsNullOrEmpty(ASGlobals.Settings.ActivationKey))
            {
                throw new StartupException(StartupError.KeyNotSet);
            }
            else
            {
                return _serviceProvider.GetRequiredService<ASCommsManager>();
            }
        }

        protected override ISPServerManager InitServerManager()
        {
            var dbManager = _serviceProvider.GetRequiredService<IDBManager>();
            // The entities connection string is set before ASManager is resolved, so the manager
            // is created only after the connection string is in place.
            dbManager.SetEntitiesConnectionString();

            return _serviceProvider.GetRequiredService<ASManager>();
        }

        protected override void SaveSettings()
        {
            SettingsManager.Save(ASGlobals.Settings);
        }

        protected override void WriteCommandLineUsage()
        {
            base.WriteCommandLineUsage();
            // These switch names match the ones tested in HandleCustomParameters below.
            Console.WriteLine("-RemoveDb\t\t" + Properties.Resources.Deletes_all_AccountServer_databases);
            Console.WriteLine("-ResetDb\t\t" + Properties.Resources.Resets_all_AccountServer_databases);
            Console.WriteLine("-RemoveSettingsFolders\t" + Properties.Resources.Deletes_all_settings_folders_and_their_contents);
            Console.WriteLine("-RecoverFromStorageServer" + "\r\n\t\t" + Properties.Resources.Recovers_database_and_settings_from_the_first_available_StorageServer_as_listed_by_the_LicenceServer);
            Console.WriteLine("-RecoverFromStorageServer=ip:port" + "\r\n\t\t" + Properties.Resources.Recovers_database_and_settings_from_a_specific_StorageServer);
            Console.WriteLine("-ManualActivation" + "\r\n\t\t" + "Generates a ManualActivationRequest.txt file");
            Console.WriteLine("-Events2CSV" + "\r\n\t\t" + "Generates a csv file of all the events in the EventQueue file");
        }

        public override void Initialize(ITelemetry telemetry)
        {
            base.Initialize(telemetry);
            // Only Context is null-checked; the role name is the server role's enum name.
            if (telemetry.Context != null)
            {
                // role info
                telemetry.Context.Cloud.RoleName = ASGlobals.ServerRole.ToString();
            }
        }

        protected override bool HandleCustomParameters(CommandLineContext context)
        {
            // The result starts as the base class's answer. Each later switch that is present also
            // sets it true, even if that switch's action failed, because errors are only printed
            // and never rethrown. Several switches can run in one invocation, in the order written
            // here.
            var paramHandled = base.HandleCustomParameters(context);

            if (context.IsParameterTrue("RemoveDb"))
            {
                try
                {
                    UninstallHelper.RemoveAsDatabases();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                paramHandled = true;
            }
            if (context.IsParameterTrue("ResetDb"))
            {
                try
                {
                    // Reset order: stop and uninstall every instance, drop the databases, recreate
                    // them, then start every instance. If any step throws, the remaining steps are
                    // skipped, including the restart.
                    SPService.StopAndUnInstallAllInstances(true);
                    UninstallHelper.RemoveAsDatabases();
                    _serviceProvider.GetRequiredService<IDBManager>().EnsureDatabasesExist();
                    SPService.StartAllInstances();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                paramHandled = true;
            }

            if (context.IsParameterTrue("RemoveSettingsFolders"))
            {
                try
                {
                    UninstallHelper.RemoveSettingsFolders();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                paramHandled = true;
            }

            // This uses ContainsKey rather than IsParameterTrue because the switch may carry a
            // value such as ip:port.
            if (context.Parameters.ContainsKey("RecoverFromStorageServer"))
            {
                paramHandled = true;
                // Recovery needs loaded settings, an activation key that parses as a GUID, and a
                // non-empty admin password.
                if (ASGlobals.Settings == null || !ASGlobals.Settings.ActivationKey.IsGuid() || Formatting.IsNullOrEmpty(ASGlobals.Settings.AdminPass))
                {
                    Console.WriteLine("Recovering an AccountServer requires a valid Admin password and Activation Key");
                }
                else
                {
                    try
                    {
                        Uri[] locations;

                        string backupServer = context.Parameters["RecoverFromStorageServer"];
                        if (Formatting.IsNullOrEmpty(backupServer) || backupServer.IndexOf(':') < 0)
                        {
                            Console.WriteLine(Properties.Resources.Retrieving_location_of_recovery_information_from_Licence_Server);
                            locations = _serviceProvider.GetRequiredService<ILicenceManager>().GetBackupLocation();
                        }
                        else
                        {
                            locations = new[] { (backupServer.Contains("://") ? new Uri(backupServer) : new Uri("https://" + backupServer)) };
                        }

                        Console.WriteLine(Properties.Resources.Recovering_AccountServer_using_data_from_server_at_ + locations.ToCSV());
                        _serviceProvider.GetRequiredService<IASRestoreHelper>().RecoverFromStorageServer(locations);
                    }
                    catch (Exception ex)
                    {
                        // The NLog flush runs before the exception is printed, so buffered log
                        // entries reach their targets first.
                        NLog.LogManager.Flush();
                        Console.WriteLine(ex);
                    }
                }
            }

            if (context.IsParameterTrue("ManualActivation"))
            {
                try
                {
                    var bytes = LicenceManager.GenerateCertRequest();
                    // The request is written to the settings folder, replacing any earlier file of
                    // that name.
                    var filename = CombinePath(Globals.SettingsFolder, "ManualActivationRequest.txt");
                    Console.WriteLine("Saving {0}", filename);
                    File.WriteAllBytes(filename, bytes);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                paramHandled = true;
            }

            if (context.IsParameterTrue("Events2CSV"))
            {
                Events2CSV(context);
                paramHandled = true;
            }

            return paramHandled;
        }

        /// <summary>
        /// Prints a CSV to the console with one row per event file. It reads from the configured
        /// event queue folder, or from the folder given by an EventQueue parameter. The Event
        /// column is the file's extension without its dot: a name ending in ".Foo" yields Foo.
        /// </summary>
        private void Events2CSV(CommandLineContext context)
        {
            var eventsPath = ASGlobals.Settings.EventQueuePath;
            if (context.Parameters.ContainsKey("EventQueue"))
            {
                eventsPath = context.Parameters["EventQueue"];
            }

            Console.WriteLine("ServerGuid,Event,LogDateTime,Account");
            // Only top-level files whose names contain the events namespace fragment are read;
            // subfolders are ignored.
            var files = Storage.FileSystem.GetEntries(eventsPath, ReturnDirectories.NONE, SearchOption.TopDirectoryOnly, null).Where(f => f.Name.Contains(".StoragePlatform.Common.Events."));
            // One buffer is reused for every file. It starts at 64 KB and grows to the largest
            // file seen. The MemoryStream below wraps only the first len bytes, so bytes left over
            // from an earlier, larger file are never parsed.
            byte[] data = new byte[65536];
            foreach (var fi in files)
            {
                // A file that cannot be opened or read is skipped silently by the outer catch. A
                // file that fails to deserialize is skipped by the inner one, so neither case
                // stops the export.
                try
                {
                    using (var stream = Storage.FileSystem.OpenFile(fi.FullPath, FileMode.Open, FileAccess.Read,
                                                                    FileShare.ReadWrite, FileOptions.SequentialScan, false, 65536))
                    {
                        var len = (int)stream.Length;
                        if (data.Length < len)
                        {
                            Array.Resize(ref data, len);
                        }

                        stream.ReadBuffer(data, 0, len);
                        using (var ms = new MemoryStream(data, 0, len))
                        {
                            try
                            {
                                var input = ms.Deserialize<BaseEventArgs>();
                                string account;

                                // Events not derived from AccountBaseEventArgs leave the Account
                                // column empty.
                                if (input is AccountBaseEventArgs accountBaseEventArgs)
                                {
                                    account = accountBaseEventArgs.AccountGuid;
                                }
                                else
                                {
                                    account = string.Empty;
                                }

                                // Every field is wrapped in double quotes, and CreateTime uses the
                                // round-trip "o" format.
                                Console.WriteLine("\"" + input.ServerGuid + "\",\"" + Path.GetExtension(fi.Name).TrimStart('.') + "\",\"" + input.CreateTime.ToString("o") + "\",\"" + account + "\"");
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Each installer parameter is applied in its own try block, so one failure does not stop
        /// the rest. The settings are saved at the end whether or not individual steps succeeded.
        /// </summary>
        protected override void Configure(CommandLineContext context)
        {
            ASGlobals.Settings.ToString();
            try
            {
                if (context.Parameters.ContainsKey("ADMINPASSWORD"))
                {
                    Console.Write(Properties.Resources.Setting_admin_password);
                    // The protected-set flag is raised only around the AdminPass assignment.
                    Globals.BaseSettings.AllowProtectedSet = true;
                    ASGlobals.Settings.AdminPass = context.Parameters["ADMINPASSWORD"];
                    Globals.BaseSettings.AllowProtectedSet = false;
                    Console.WriteLine("...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_admin_password + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("ASPUBLICPORT"))
                {
                    Console.Write(Properties.Resources.Setting_public_port_to + context.Parameters["ASPUBLICPORT"]);
                    ushort newPort;
                    // A non-numeric or out-of-range value (above 65535) leaves PublicPort
                    // unchanged. Compare LSPROXYPORT, which resets its port to 0.
                    if (ushort.TryParse(context.Parameters["ASPUBLICPORT"], out newPort))
                    {
                        ASGlobals.Settings.PublicPort = newPort;
                        Console.WriteLine("...<<OK>>");
                    }
                    else
                    {
                        Console.WriteLine("...<<Failed>>");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_public_port_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("PUBLIC_BIND_LOCAL"))
                {
                    // Only the exact string "1" gives true; any other value, including "true",
                    // gives false. LSAUTOPROXY and INSTALLSLAVEACCOUNTSERVER follow the same rule.
                    ASGlobals.Settings.BindLocal = context.Parameters["PUBLIC_BIND_LOCAL"] == "1";
                    Console.WriteLine(Properties.Resources.Setting_bind_local_to + ASGlobals.Settings.BindLocal.ToString() + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_bind_local_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("ASPUBLICIP"))
                {
                    // The value is treated as a comma-separated list and replaces the whole
                    // PublicIp list.
                    var newIp = CSV.CSVtoList<string>(context.Parameters["ASPUBLICIP"]);
                    ASGlobals.Settings.PublicIp = newIp;
                    Console.WriteLine(Properties.Resources.Setting_public_IP_addresses_to + context.Parameters["ASPUBLICIP"] + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_public_IP_addresses_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("KEY"))
                {
                    ASGlobals.Settings.ActivationKey = context.Parameters["KEY"];
                    Console.WriteLine(Properties.Resources.Setting_Activation_Key + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_Activation_Key + "...<<Failed>>");
            }


            try
            {
                if (context.Parameters.ContainsKey("LSAUTOPROXY"))
                {
                    ASGlobals.Settings.LicenceProxyAuto = context.Parameters["LSAUTOPROXY"] == "1";
                    Console.WriteLine(Properties.Resources.Setting_Auto_Licence_Server_Proxy_to + ASGlobals.Settings.LicenceProxyAuto.ToString() + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_Auto_Licence_Server_Proxy_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("LSPROXY"))
                {
                    var proxy = context.Parameters["LSPROXY"];

                    // The value has the form user[:password]@host. LastIndexOf keeps any earlier
                    // '@' inside the credentials, so "bob:pa@ss@proxy" gives user bob, password
                    // pa@ss and host proxy. Without an '@', the whole value becomes the host and
                    // the stored credentials are left untouched.
                    int atIdx = proxy.LastIndexOf('@');
                    if (atIdx >= 0)
                    {
                        var auth = proxy.Substring(0, atIdx);
                        // Only the text between the first and second colon becomes the password.
                        // With no colon, only the user name is set and the stored password is
                        // kept.
                        var authParts = auth.Split(':');
                        ASGlobals.Settings.LicenceProxyUserName = authParts[0];
                        if (authParts.Length > 1)
                        {
                            ASGlobals.Settings.LicenceProxyPassword = authParts[1];
                        }
                        proxy = proxy.Substring(atIdx + 1);
                    }

                    ASGlobals.Settings.LicenceProxyIP = proxy;
                    Console.WriteLine(Properties.Resources.Setting_Licence_Server_Proxy_to + ASGlobals.Settings.LicenceProxyIP + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_Licence_Server_Proxy_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("LSPROXYPORT"))
                {
                    Console.Write(Properties.Resources.Setting_Licence_Server_Proxy_Port_to + context.Parameters["LSPROXYPORT"]);
                    ushort newPort;
                    if (ushort.TryParse(context.Parameters["LSPROXYPORT"], out newPort))
                    {
                        ASGlobals.Settings.LicenceProxyPort = newPort;
                        Console.WriteLine("...<<OK>>");
                    }
                    else
                    {
                        // Unlike ASPUBLICPORT, an unparsable value here clears the stored port to
                        // 0.
                        ASGlobals.Settings.LicenceProxyPort = 0;
                        Console.WriteLine("...<<Failed>>");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_Licence_Server_Proxy_Port_to + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("CONNECTIONSTRING"))
                {
                    // The reports connection string is read along with the main one whenever
                    // CONNECTIONSTRING is present. The strings are set through ASManager.Instance,
                    // not through the service provider.
                    ASManager.Instance.SetConnectionStrings(context.Parameters["CONNECTIONSTRING"], context.Parameters["CONNECTIONSTRINGREPORTS"]);
                    Console.WriteLine("Setting connection string" + "...<<OK>>");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine("Setting connection string" + "...<<Failed>>");
            }

            try
            {
                if (context.Parameters.ContainsKey("INSTALLSLAVEACCOUNTSERVER"))
                {
                    // The slave flag is set to false for any value other than "1", which the code
                    // reports as master mode.
                    ASGlobals.Settings.IsSlave = context.Parameters["INSTALLSLAVEACCOUNTSERVER"] == "1";
                    if (ASGlobals.Settings.IsSlave)
                    {
                        Console.WriteLine(Properties.Resources.Setting_to_Slave_Mode + "...<<OK>>");
                    }
                    else
                    {
                        Console.WriteLine(Properties.Resources.Setting_to_Master_Mode + "...<<OK>>");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Console.WriteLine(Properties.Resources.Setting_to_Master_Mode + "...<<Failed>>");
            }

            Console.Write(Properties.Resources.Saving_settings_to + SettingsManager.SettingsFilePath);
            // SaveSettings persists ASGlobals.Settings through SettingsManager.
            this.SaveSettings();
            Console.WriteLine("...<<OK>>");
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose rather than a
            // finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "AS_Service";
            this.ServiceDisplayName = "Renvinex AccountServer Service";
        }

        #endregion

    }
}
