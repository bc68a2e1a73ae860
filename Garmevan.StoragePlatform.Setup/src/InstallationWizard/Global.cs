/*
 * Drives a Windows setup wizard for an account server and a storage server, keeping all of its
 * state in static fields shared by every caller. Options chosen in the wizard or passed on the
 * command line go into InstallOptions, and its INSTALLFOLDER entry feeds GetPaths and so every MSI
 * and service path. Before installing, checks read the located services' settings, licence and SQL
 * Server version. DoInstall then backs up modified files, runs msiexec for each package whose
 * version to install is higher than the installed one, and restores the files. In silent mode it
 * also stops the services first and restarts them afterwards, patching older storage server paths,
 * firewall rules and logging config on the way.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Windows;

using Garmevan.StoragePlatform.Setup.InstallationWizard.Properties;

using CookComputing.XmlRpc;

using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Forms.Application;


namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
    /// <summary>
    /// All state here is static and lasts for the whole process, so values set by one wizard page
    /// are seen by every later step. Being static also lets the class declare the
    /// NameValueCollection extension methods near its end.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// These are all the installation options that might be set or cleared. 
        /// These global options are used while installation is in progress.
        /// </summary>
        public static readonly Dictionary<string, string> InstallOptions = new Dictionary<string, string>();

        /// <summary>
        /// DetermineUpgrades and DetermineUpgradesAndSetInstallLocation both query this one manager
        /// instance.
        /// </summary>
        private static readonly UpgradeManager upgradeManager = new UpgradeManager();

        /// <summary>
        /// Must be filled before TransferCommandLineParamToInstallOptions is called, because that
        /// method reads its Keys without a null check. A key present with a null value counts as a
        /// bare switch.
        /// </summary>
        public static Dictionary<string, string> CommandLineParams;

        /// <summary>
        /// The name of the AS executable.
        /// </summary>
        public static string AsExecutableName = "AccountServer.exe";

        /// <summary>
        /// The name of the SS executable.
        /// </summary>
        public static string SsExecutableName = "StorageServer.exe";


        /// <summary>
        /// The last version it is possible to upgrade from using this setup.
        /// </summary>
        private static readonly Version MinimumUpgradeableVersion = new Version(20, 1, 0);

		/// <summary>
		/// Version where the setup is split into two MSI packages.
		/// </summary>
		internal static readonly Version SplitInstallerVersion = new Version(20, 7, 15);

		/// <summary>
		/// Version where the setup is dependant on .NET core for StorageServer.
		/// </summary>
		internal static readonly Version SSNetCoreVersion = new Version(20, 9, 0);

		/// <summary>
		/// Brand folder name used under Program Files and the common application data folder by
		/// DoCodeCoverage and CopySfxtoAs. SetDefaultInstallFolder reads the same resource
		/// directly.
		/// </summary>
		public static string genericBrand = Resources.BrandCompanyName;

        /// <summary>
        /// Machine-wide application data folder, usually ProgramData on Windows. It is the root for
        /// service settings, SFX copies and coverage output.
        /// </summary>
        public static string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Only CheckServersForCompatibility sets this, and only on the path where upgrade checks
        /// are ignored; otherwise it keeps its earlier value.
        /// </summary>
        public static string UpgradeLabel { get; private set; }

        /// <summary>
        /// Names of services that StartServicesNamed could not bring to Running. Entries accumulate
        /// across calls and are never removed here.
        /// </summary>
        public static List<string> failedServices = new List<string>();

        public static string SfxLocation;
		/// <summary>
		/// Full path of the self-extracting setup. During DoInstall, CopySfxtoAs copies it and
		/// DoCodeCoverage names the coverage file after it.
		/// </summary>
		public static string SfxPathFileName;
		/// <summary>
		/// When true, no message boxes are shown, and DoInstall runs the edition and licence checks
		/// and stops and restarts services itself. msiexec also gets -qn -norestart.
		/// </summary>
		public static bool Silent;
        /// <summary>
        /// Makes CheckServersForCompatibility report success without looking at installed versions.
        /// </summary>
        public static bool ignoreUpgradeChecks;
        public static bool UpgradeCheckPage;
        /// <summary>
        /// This is where we log that we have started the msiexec process.
        /// </summary>
        private static string LogPath
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Renvinex Backup Pro" + Path.DirectorySeparatorChar + "SPInstaller" + Path.DirectorySeparatorChar + "msiargs.txt"; }
        }

        internal static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string DatabaseName = null;
        public static string DatabaseNameReports = null;
        public static string DatabaseDataSource = null;
        public static string DatabaseDataSourceReports = null;
        public static bool CustomDb = false;
        /// <summary>
        /// Null means not yet scanned. LocalSqlIntances fills it once, and DropLocalSqlIntanceCache
        /// resets it.
        /// </summary>
        private static List<string> cachedLocalSqlInstances;


        /// <summary>
        /// Lists local SQL Server instances as data source names. It reads the registry
        /// instance-name keys in both the native and the Wow6432Node view, and caches the result
        /// after the first read.
        /// </summary>
        public static IEnumerable<string> LocalSqlIntances
        {
            get
            {
                if (cachedLocalSqlInstances == null)
                {
                    // The list is assigned before scanning starts. If the scan throws, the entries
                    // found so far stay cached, and no rescan happens until
                    // DropLocalSqlIntanceCache is called.
                    cachedLocalSqlInstances = new List<string>();
                    try
                    {
                        var localMachine = "(local)";
                        foreach (var prefix in new[] {"Software", "Software\\Wow6432Node"})
                        {
                            //NOTE(WINDOWS): Windows registry
                            var query = (prefix + "\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL");
                            // A missing key only means no instances are registered in that view.
                            // It is logged, and the other view is still tried.
                            var key = Registry.LocalMachine.OpenSubKey(query);
                            if (key == null)
                            {
                                logger.Info("Unable to open registry key {0}", query);
                                continue;
                            }
                            string[] instances;
                            using (key)
                            {
                                instances = key.GetValueNames();
                            }
                            logger.Info("Found {0} SQL Server instances on host {1}", instances.Length, localMachine);
                            foreach (var sqlInstance in instances)
                            {
                                // The default instance name MSSQLSERVER maps to plain (local),
                                // while a named instance SQLEXPRESS becomes (local)\SQLEXPRESS.
                                // The name is upper-cased first, so its case in the registry does
                                // not matter.
                                var hostInstance = (sqlInstance.ToUpper() == "MSSQLSERVER"
                                    ? localMachine
                                    : (localMachine + "\\" + sqlInstance));
                                cachedLocalSqlInstances.Add(hostInstance);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Exception while determining SQL Server instances: {0}", ex.Message);
                    }
                }
                return cachedLocalSqlInstances;
            }
        }

        /// <summary>
        /// Builds an OLE DB style string with Windows authentication and a 30 second connect
        /// timeout; GetConnectionString strips its Provider part to give a SqlClient string. The
        /// DatabaseName parameter hides the static field of the same name inside this method.
        /// </summary>
        public static string DefaultConnectionString(string DatabaseName, string DataSource)
        {
            return String.Format(
                @"Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info=True;Data Source={0};Initial Catalog={1};MultipleActiveResultSets=True;Connect Timeout=30",
                DataSource, DatabaseName);
        }

        /// <summary>
        /// A null value means a flag given with no value, and it is stored as "1". Callers then
        /// compare against "1", as DoLicenceVersionCheck does for INSTALLSLAVEACCOUNTSERVER.
        /// </summary>
        public static void SetInstallOptionTrueIfNull(string key, string val)
        {
            if (val == null)
            {
                SetInstallOption(key, "1");
            }
            else
            {
                SetInstallOption(key, val);
            }
        }

        /// <summary>
        /// Copies a parameter only when it is present, so an absent switch leaves any existing
        /// option untouched.
        /// </summary>
        public static void TransferCommandLineParamToInstallOptions(string param)
        {
            if (CommandLineParams.Keys.Contains(param))
            {
                SetInstallOptionTrueIfNull(param, CommandLineParams[param]);
            }
        }

        /// <summary>
        /// Overwrites any earlier value for the key. Keys compare case-sensitively under the
        /// dictionary's default comparer.
        /// </summary>
        public static void SetInstallOption(string key, string value)
        {
            InstallOptions[key] = value;
        }

        /// <summary>
        /// Returns null for a missing key rather than throwing. Callers such as
        /// VerifyDatabaseVersion and GetPaths rely on that null.
        /// </summary>
        public static string GetInstallOption(string key)
        {
            string value;
            InstallOptions.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Removing a key that is not there does nothing.
        /// </summary>
        public static void ClearInstallOption(string key)
        {
            InstallOptions.Remove(key);
        }

        /// <summary>
        /// Example: with Program Files at C:\Program Files, the option becomes C:\Program
        /// Files\&lt;brand&gt;\Storage Platform.
        /// </summary>
        public static void SetDefaultInstallFolder()
        {
            SetInstallOption("INSTALLFOLDER", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar + Resources.BrandCompanyName + Path.DirectorySeparatorChar + "Storage Platform");
        }

        /// <summary>
        /// A new PathManager is built from the current INSTALLFOLDER on every call, so results
        /// follow later changes to that option. If the option was never set, PathManager gets null.
        /// </summary>
        public static IPathManager GetPaths()
        {
            var installFolder = GetInstallOption("INSTALLFOLDER");
            return new PathManager(installFolder);
        }

        /// <summary>
        /// The PDB file is looked for beside the running setup executable. When it is present,
        /// GetMsiFeatures adds PdbFeature.
        /// </summary>
        public static bool PdbFilesPresent()
        {
            return File.Exists(Path.Combine(
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                @"Garmevan.Utilities.pdb"));
        }

        /// <summary>
        /// Uses the same detection as DetermineUpgradesAndSetInstallLocation, but its status
        /// callback ignores messages and it leaves INSTALLFOLDER alone.
        /// </summary>
        internal static UpgradeStatus DetermineUpgrades()
        {
            return upgradeManager.DetermineUpgrades(message => { });
        }

        /// <summary>
        /// Progress from detection goes to statusUpdate. INSTALLFOLDER is set from an existing
        /// install location or reset to the default, so GetPaths afterwards points at the existing
        /// install.
        /// </summary>
        internal static UpgradeStatus DetermineUpgradesAndSetInstallLocation(Action<string> statusUpdate)
        {
            var upgrade = upgradeManager.DetermineUpgrades(statusUpdate);
            if (upgrade.InstallLocation == null)
            {
                SetDefaultInstallFolder();
            }
            else
            {
                SetInstallOption("INSTALLFOLDER", upgrade.InstallLocation);
            }
            return upgrade;
        }

        /// <summary>
        /// Item1 says whether the upgrade may go ahead, and Item2 holds the text to show. Example:
        /// a highest installed version of 19.5 is below 20.1.0, so the result is false with a
        /// message naming both versions.
        /// </summary>
        public static Tuple<bool, string> CheckServersForCompatibility()
        {
            if (ignoreUpgradeChecks)
            {
                string result = "IgnoreUpgradeChecks is enabled. Skipping compatibility checks";
                UpgradeLabel = $"Everything looks good.\r\nYou can go ahead with the upgrade.";
                logger.Info(result);
                return new Tuple<bool, string>(true, result);
            }

            logger.Info("Checking servers for compatibility");
            var upgradeStatus = DetermineUpgrades();
            if(upgradeStatus.HighestVersionInstalled < MinimumUpgradeableVersion)
            {
                return new Tuple<bool, string>(false, $"Current detected version is {upgradeStatus.HighestVersionInstalled}. Minimum of {MinimumUpgradeableVersion} is required for upgrade to take place.");
            }

            return new Tuple<bool, string>(true, $"Everything looks good.\r\nYou can go ahead with the upgrade.");
        }

        /// <summary>
        /// Turns a stored connection string, possibly carrying an OLE DB Provider part, into a
        /// SqlClient one. Example: Provider=SQLOLEDB.1;Data Source=(local);Initial Catalog=X
        /// becomes Data Source=(local);Initial Catalog=X; before SqlConnectionStringBuilder
        /// normalises it.
        /// </summary>
        public static string GetConnectionString(string p)
        {
            try
            {
                var parts = p.Split(';');
                // Every segment whose lowercase text contains provider is dropped, wherever the
                // word appears. Each kept segment gets a trailing semicolon, which the builder
                // accepts.
                p = parts.Where(line => !line.ToLower().Contains("provider")).Aggregate("", (current, line) => current + line + ";");

                var builder = new SqlConnectionStringBuilder(p);
                return builder.ToString();
            }
            catch (Exception)
            {
                // Any failure, including a null input, is replaced by this fixed message, so
                // details of the original exception are not passed on.
                throw new ApplicationException("Could not derive a connection string for the master database on the specified SQL server instance.");
            }
        }

        /// <summary>
        /// Returns true only when an AccountServer service is found, its Settings.xml exists and
        /// loads, and IsSlave is false. Every other outcome returns false.
        /// </summary>
        public static bool IsAsServiceAndNotSlave()
        {
            var locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
            locator.Locate();
            if (locator.Found)
            {
                var asServiceName = locator.ServiceName;
                var asSettingsFolder = Path.Combine(appDataFolder, "Garmevan Pro", asServiceName);
                var settingsfile = Path.Combine(asSettingsFolder, "Settings.xml");
                if (File.Exists(settingsfile))
                {
                    try
                    {
                        logger.Info("Reading settings file in {0}", asSettingsFolder);
                        // SettingsManager.SettingsFolder is shared global state and stays pointed
                        // at this folder after the call. DoEditionCheck and DoLicenceVersionCheck
                        // set it again before their own loads.
                        SettingsManager.SettingsFolder = asSettingsFolder;
                        var settings = SettingsManager.Load<ASSettings>();
                        return !settings.IsSlave;
                    }
                    catch (Exception ex)
                    {
						logger.Error(ex, "Error reading settings file.");
					}
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the msiexec command line. Example for C:\pkg\AS.msi in silent mode: /i
        /// "C:\pkg\AS.msi" ADDLOCAL=AccountAndStorageServerFeature,WwwFeature,ReportsFeature
        /// INSTALLFOLDER="..." DONT_STOP_SERVICES=True DONT_START_SERVICES=True -qn -norestart
        /// -l*vx, followed by a quoted log path ending in MSI-AS-yyyy-MM-dd.log.
        /// </summary>
        private static string MsiArguments(string msi)
        {
            var arguments = new StringBuilder();
            // A null or empty msi leaves out /i. InstallMsi uses that form when it launches the
            // package file directly.
            if (!msi.IsNullOrEmpty())
            {
                arguments.Append(" /i \"" + msi + "\"");
            }

            string features = GetMsiFeatures(msi);
            arguments.Append(" ADDLOCAL=" + features);

            arguments.Append(" INSTALLFOLDER=\"" + GetMsiInstallFolder(msi) + "\" ");
            // These properties are always passed. In silent mode, DoInstall itself stops the
            // services before the install and starts them afterwards.
            arguments.Append(" DONT_STOP_SERVICES=True DONT_START_SERVICES=True");

            if (Silent)
                arguments.Append(" -qn -norestart");

            // -l*vx asks msiexec for a log with all messages, verbose output and extra debug
            // detail, written to the quoted path built below.
            arguments.Append(" -l*vx \"");

            // ReSharper disable once AssignNullToNotNullAttribute
            arguments.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            arguments.Append(Path.DirectorySeparatorChar);
            arguments.Append("Renvinex Backup Pro");
            arguments.Append(Path.DirectorySeparatorChar);
            arguments.Append("SPInstaller");
            arguments.Append(Path.DirectorySeparatorChar);

            // The suffix holds only the date, so runs on the same day for the same package name
            // share one log file name.
            string datesuffix = DateTime.Now.Date.ToString("yyyy-MM-dd");
            arguments.Append("MSI-" + Path.GetFileNameWithoutExtension(msi) + "-" + datesuffix + ".log\"");
			return arguments.ToString();
        }

        /// <summary>
        /// This is a placeholder function where you can add/remove MSI features
        /// that will be installed by the setup.
        /// </summary>
        /// <returns></returns>
        private static string GetMsiFeatures(string msi)
        {
            // Example: a path containing as.msi, with the PDB present, yields
            // AccountAndStorageServerFeature,WwwFeature,ReportsFeature,PdbFeature. Any other path
            // gets only the first two features, plus PdbFeature when the PDB is present.
            string features = "AccountAndStorageServerFeature,WwwFeature";
            if (msi != null && msi.ToLower().Contains("as.msi"))
            {
                features += ",ReportsFeature";
            }
            if (PdbFilesPresent())
            {
                features += ",PdbFeature";
            }
            return features;
        }

        /// <summary>
        /// A path whose lowercase text contains ss.msi goes to PathManager's
        /// StorageServerInstallFolder. Everything else, including a null path, goes to
        /// INSTALLFOLDER.
        /// </summary>
        private static string GetMsiInstallFolder(string msiPath)
        {
            if (msiPath != null && msiPath.ToLower().Contains("ss.msi"))
            {
                return GetPaths().StorageServerInstallFolder;
            }
            return GetInstallOption("INSTALLFOLDER");
        }

        /// <summary>
        /// Do the installation as defined in the installation wizard GUI.
        /// </summary>
        public static bool DoInstall()
        {
            try
            {
                // Only silent runs do these checks and service stops here. A failed check is
                // thrown, so the outer catch reports it and the outer finally still restarts
                // services.
                if (Silent)
                {
                    // The edition check is based on the installed version so unless anything other than the edition check is going to be done the order doesn't matter
                    if (!DoEditionCheck())
                        throw new Exception("Edition check failed");

                    if (!DoLicenceVersionCheck())
                        throw new Exception("Licence check failed");

                    // Both servers are stopped before any files are touched, so the backup and the
                    // MSI run against stopped services.
                    StopServicesNamed(AsExecutableName);
                    StopServicesNamed(SsExecutableName);
                }

                // logFile holds INSTALLFOLDER. A backup is only attempted when that folder already
                // exists, as on an upgrade, and a failure there is logged without stopping the
                // install.
                var logFile = GetInstallOption("INSTALLFOLDER");
                // A GUID-named folder under the temp path, unique to this run, is handed to
                // UpgradeBackupService.
                var logFolder = Formatting.CombinePath(Path.GetTempPath(), Guid.NewGuid().ToString());
                var upgradeBackupService = new UpgradeBackupService(GetPaths(), logFolder);
                try
                {
                    if (Directory.Exists(logFile))
                        upgradeBackupService.BackupModifiedFiles();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unable to copy modified files");
                }

                // LogViewer is closed only in silent mode, and only instances started from the
                // install folder.
                if (Silent)
                    CloseLogViewer(GetInstallOption("INSTALLFOLDER"));
                    

                var paths = GetPaths();
                // Versions are read after the backup. Each package is installed only when its
                // version to install is strictly higher than the highest installed one, so an
                // equal version is skipped and its flag stays true.
                var status = DetermineUpgrades();
                var asInstalled = true;
                var ssInstalled = true;

                try
                {
                    if(status.VersionToBeInstalledAs > status.HighestVersionInstalledAs)
					{
                        asInstalled = DoInstall(AsExecutableName, paths.AccountServiceMsiPath);
					}

                    if (status.VersionToBeInstalledSs > status.HighestVersionInstalledSs)
                    {
                        ssInstalled = DoInstall(SsExecutableName, paths.StorageServiceMsiPath);
                    }

                }
                finally
                {
                    // This restore runs even when an MSI install throws, so files saved before the
                    // install are put back. A restore failure is only logged.
                    try
                    {
                        upgradeBackupService.RestoreModifiedFiles();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Unable to restore modified files");
                    }
                }

                // Starts coverage collection, which does nothing unless both the profiler tool and
                // the instrumented PDB are present.
                DoCodeCoverage(true);
                CopySfxtoAs();
                return asInstalled && ssInstalled;
            }

            catch (Exception ex)
            {
                // In silent mode the failure is logged and rethrown as an ApplicationException
                // that carries only the message. Interactively it is shown in a box, and the
                // method falls through to return false.
                if (Silent)
                {
					LogOrShowMessage("Installation failed. Reason: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, ex);
                    throw new ApplicationException(ex.Message);
                }

                MessageBox.Show("Installation failed. Reason: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Error(ex, "Installation failed. Reason: " + ex.Message);
            }
            finally
            {
                // This finally runs before a silent-mode exception leaves the method, so services
                // are restarted even after a failed install.
                if (Silent)
                {
                    StartServicesNamed(AsExecutableName);
                    StartServicesNamed(SsExecutableName);
                }
            }

            return false;
        }

        /// <summary>
        /// Collects every service running the given executable and logs how many were found, then
        /// installs the package. The result comes from InstallMsi, which returns false only for a
        /// missing package file.
        /// </summary>
        private static bool DoInstall(string executableName, string msiPath)
        {
            var serviceNames = new List<string>();
            var locator = new ServiceLocator(executableName, Application.DoEvents);
            while (locator.Locate())
            {
                serviceNames.Add(locator.ServiceName);
            }

            logger.Info("serviceNames.Count: {0}", serviceNames.Count);

            bool result = InstallMsi(msiPath);

            return result;
        }

        /// <summary>
        /// Asks each LogViewer process started from the given folder to close its main window,
        /// without waiting for it to exit. A process whose module cannot be read is logged and
        /// skipped.
        /// </summary>
        private static void CloseLogViewer(string path)
        {
            foreach(Process p in Process.GetProcesses().Where(p => Comparison.SameText(p.ProcessName, "LogViewer")))
            {
                try
                {
                    if(Comparison.SameText(p.MainModule.FileName, Path.Combine(path, "LogViewer.exe")))
                    {
                        logger.Info("Closing " + p.MainModule.FileName);
                        p.CloseMainWindow();
                    }
                }
                catch(Exception ex)
                {
                    logger.Error(ex, "Could not close LogViewer.exe. Reason: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Throws only when DBManager reports the database as newer than this setup. Failing to
        /// find or parse a connection string is logged, and the install continues.
        /// </summary>
        public static void VerifyDatabaseVersion()
        {
            string connectionString;
            try
            {
                connectionString = GetInstallOption("CONNECTIONSTRING");
                // Without a CONNECTIONSTRING option, the BackupServer entry of the installed
                // AccountServer's config is used, already stripped of its Provider part by
                // GetConnectionString.
                if (connectionString == null)
                {
                    ServiceLocator locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
                    if (locator.Locate())
                    {
                        var executablePath = Path.Combine(locator.ServicePath, AsExecutableName);
                        var config = ConfigurationManager.OpenExeConfiguration(executablePath);
                        connectionString = GetConnectionString(config.ConnectionStrings.ConnectionStrings["BackupServer"].ConnectionString);
                    }
                }

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    logger.Info("Continuing installation as no connectiong string was found to check db migrations version");
                    return;
                }

                var dbConnectionStringBuilder = new DbConnectionStringBuilder
                {
                    ConnectionString = connectionString
                };

                // Remove returns true only when Provider was present, so the string is rewritten
                // only then. This covers a CONNECTIONSTRING option that still carries an OLE DB
                // provider.
                if (dbConnectionStringBuilder.Remove("Provider"))
                {
                    connectionString = dbConnectionStringBuilder.ConnectionString;
                }
            }
            catch(Exception ex)
            {
                logger.Info(ex, "Could not verify Database migrations version, continuing installation: " + ex.Message);
                return;
            }

            // This call sits outside the try, so any exception it throws propagates to the caller
            // instead of being logged.
            if(DBManager.IsDatabaseNewerThanSP(connectionString))
            {
                throw new Exception("Database migration version is newer than the Storage Platform migration version");
            }
        }

        /// <summary>
        /// Runs VSPerfCmd to start or shut down coverage collection, and does nothing when the tool
        /// or the instrumented AccountServer PDB is missing. Both are looked for at fixed paths,
        /// not under INSTALLFOLDER.
        /// </summary>
        public static void DoCodeCoverage(bool start)
        {
            logger.Info("Searching for VSPerfCmd...");

            var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var vsPerfCmdPath = Path.Combine(x86, @"Microsoft Visual Studio 14.0", @"Team Tools", @"Performance Tools", @"x64", @"VSPerfCmd.exe");
            
            if (!File.Exists(vsPerfCmdPath))
            {
                logger.Info("Did not find VSPerfCmd in {0}", vsPerfCmdPath);
                return;
            }
            logger.Info("Found VSPerfCmd");

            logger.Info("Searching for instrument files...");

            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pdbPath = Path.Combine(pf, genericBrand, @"Storage Platform", @"AccountServer.instr.pdb");
            if (!File.Exists(pdbPath))
            {
                logger.Info("Did not find {0}", pdbPath);
                return;
            }
            logger.Info("Found {0}", pdbPath);

            // Example: a SfxPathFileName of C:\dl\Setup.exe gives Setup.coverage in the brand's
            // Coverage folder under the common application data folder.
            string coverageFilenameUnqualified = Path.GetFileNameWithoutExtension(SfxPathFileName) + ".coverage";
            string coverageFileName = Path.Combine(appDataFolder, genericBrand, "Coverage");
            Directory.CreateDirectory(coverageFileName);
            coverageFileName = Path.Combine(coverageFileName, coverageFilenameUnqualified);

            string nArgs = string.Empty;
            if (start)
            {
                nArgs = string.Format("/Start:Coverage /CS /User:Everyone /Output:\"{0}\"",
                    coverageFileName);
                logger.Info("Starting VSPerfCmd.exe {0}", nArgs);
            }
            else
            {
                nArgs = "/ShutDown";
                logger.Info("Shutting down VSPerfCmd.exe...");
            }

            // Shell execution is turned off in silent mode. Either way, the method waits for the
            // tool to exit before reading its exit code.
            var psi = new ProcessStartInfo
            {
                FileName = vsPerfCmdPath,
                Arguments = nArgs,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                UseShellExecute = !Silent
            };

            var p = Process.Start(psi);
            if (p != null)
            {
                p.WaitForExit();
                // A nonzero exit is reported with the Information image, so it is logged at info
                // level and shown only when not silent.
                if (p.ExitCode != 0)
                {
                    LogOrShowMessage("Could not start VSPerfCmd.exe: {0}".FormatWith(p.ExitCode), null, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Copies the self-extracting setup into an Installer folder for each AccountServer
        /// service, placed under the brand folder in common application data and then the service
        /// name.
        /// </summary>
        public static void CopySfxtoAs()
        {
            logger.Info("Copy Sfx to AppData for auto updates");
            try
            {
                List<string> serviceNames = new List<string>();
                logger.Info($"Searching for installed service with executable name {AsExecutableName}");
                var locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
                while (locator.Locate())
                {
                    serviceNames.Add(locator.Controller.ServiceName);
                    logger.Info("Found Service Named: " + locator.Controller.ServiceName);
                }

                foreach (var serviceName in serviceNames)
                {
                    var fullDir = Path.Combine(appDataFolder, genericBrand, serviceName);
                    fullDir = Path.Combine(fullDir, "Installer");
                    // CreateDirectory succeeds when the folder already exists, so repeated runs
                    // reuse it.
                    Directory.CreateDirectory(fullDir);
                    // ReSharper disable once AssignNullToNotNullAttribute
                    var destName = Path.GetFileName(SfxPathFileName);
                    fullDir = Path.Combine(fullDir, destName);
                    logger.Info("From: {0}. To: {1}", SfxPathFileName, fullDir);
                    // File.Copy overwrites an existing copy with the same name. Any other copy
                    // error is caught below and only logged, and any services after it in the list
                    // are skipped.
                    File.Copy(SfxPathFileName, fullDir, true);
                }
            }
            catch (Exception ex)
            {
                logger.Info("Failed to copy SelfExtractor to ProgramData: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stops each running or start-pending service for the executable, waiting up to
        /// SPService.TimespanToWaitForServices for each. It then waits for processes with that name
        /// to disappear. Services in any other state are left as they are, and errors are logged,
        /// never thrown.
        /// </summary>
        public static void StopServicesNamed(string name)
        {
            logger.Info("Attempting to stop services referencing {0}", name);
            var locator = new ServiceLocator(name, Application.DoEvents);
            while (locator.Locate())
            {
                if (locator.Controller.Status == ServiceControllerStatus.Running ||
                    locator.Controller.Status == ServiceControllerStatus.StartPending)
                {
                    try
                    {
                        logger.Info("StopServicesNamed: Stopping service " + locator.Controller.ServiceName);
                        Console.WriteLine("Stopping service " + locator.Controller.ServiceName);
                        locator.Controller.Stop();
                        locator.Controller.WaitForStatus(ServiceControllerStatus.Stopped, SPService.TimespanToWaitForServices);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, e.Message);
                    }
                }
                else
                {
                    logger.Info("Not stopping service {0}. Service is in state {1}", locator.Controller.ServiceName,
                        locator.Controller.Status);
                }
            }
            try
            {
                // Example: AccountServer.exe becomes the process name AccountServer. The loop
                // polls until no such process is left or the same timeout has passed, and ends
                // quietly either way.
                string processName = Path.ChangeExtension(name, null);
                Stopwatch sw = Stopwatch.StartNew();
                Process[] accountServices;
                do
                {
                    accountServices = Process.GetProcessesByName(processName);
                } while (accountServices.Length != 0 && sw.Elapsed < SPService.TimespanToWaitForServices);
            }
            catch (Exception e)
            {
                logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Returns true when the check cannot run because the service or its config is missing.
        /// Returns false when SQL Server's major version is below 11, or when connecting or
        /// querying fails.
        /// </summary>
        public static bool DoSqlVersionCheck()
        {
            try
            {
                ServiceLocator locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
                locator.Locate();
                if (!locator.Found)
                {
                    logger.Error("AS service not found. Aborting SQL version check.");
                    return true;
                }
                var connectionStringConfigFile = Path.Combine(locator.ServicePath, @"ConnectionStrings.config");
                if (!File.Exists(connectionStringConfigFile))
                {
                    logger.Error("Could not load connection strings. Aborting SQL version check.");
                    return true;
                }

                Configuration config = null;
                var executablePath = Path.Combine(locator.ServicePath, AsExecutableName);
                try
                {
                    config = ConfigurationManager.OpenExeConfiguration(executablePath);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Could not load config from " + executablePath + ". Aborting SQL version check.");
                    return true;
                }
                var connectionString = config.ConnectionStrings.ConnectionStrings["BackupServer"].ConnectionString;
                using (var connection = new SqlConnection(GetConnectionString(connectionString)))
                {
                    connection.Open();

                    const string query = "SELECT SERVERPROPERTY('productversion')";
                    var command = new SqlCommand(query, connection);
                    var version = (string) command.ExecuteScalar();
                    // Example: productversion 10.50.6000.34 has major 10 and fails, while
                    // 15.0.2000.5 passes. A value that does not parse as a Version passes too.
                    if (Version.TryParse(version, out var v) && v.Major < 11)
                    {
                        const string message = "This SQL Server version is not supported, please upgrade to SQL Server 2012 or later.";
                        LogOrShowMessage(message);
                        logger.Info(message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOrShowMessage("Could not verify SQL server version: " + ex.Message);
                logger.Error(ex, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any exception from locating services or loading settings propagates. In a silent
        /// DoInstall it reaches the outer catch and counts as an install failure.
        /// </summary>
        public static bool DoEditionCheck()
        {
            ServiceLocator locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
            locator.Locate();
            if(locator.Found)
            {
                var asServiceName = locator.ServiceName;
                var asSettingsFolder = Path.Combine(appDataFolder, "Garmevan Pro", asServiceName);
                var settingsfile = Path.Combine(asSettingsFolder, "Settings.xml");
                if(File.Exists(settingsfile))
                {
                    logger.Info("Reading settings file in {0}", asSettingsFolder);
                    SettingsManager.SettingsFolder = asSettingsFolder;
                    var settings = SettingsManager.Load<ASSettings>();
                    // An installed AccountServer or StorageServer whose settings say "Renvinex" as
                    // the edition blocks the install. Either service missing or without settings
                    // is not checked.
                    if(settings.Edition == "Renvinex")
                    {
                        const string msg = "Your installed edition is not compatible with this installer. Please contact Renvinex for assistance.";
                        LogOrShowMessage(msg, "Error");
                        return false;
                    }
                }
            }

            // SettingsManager.SettingsFolder is pointed at the storage server folder here and
            // stays so after the method returns.
            locator = new ServiceLocator(SsExecutableName, Application.DoEvents);
            locator.Locate();
            if (locator.Found)
            {
                var ssServiceName = locator.ServiceName;
                var ssSettingsFolder = Path.Combine(appDataFolder, "Garmevan Pro", ssServiceName);
                var settingsfile = Path.Combine(ssSettingsFolder, "Settings.xml");
                if (File.Exists(settingsfile))
                {
                    logger.Info("Reading settings file in {0}", ssSettingsFolder);
                    SettingsManager.SettingsFolder = ssSettingsFolder;
                    var settings = SettingsManager.Load<SSSettings>();
                    if (settings.Edition == "Renvinex")
                    {
                        const string msg = "Your installed edition is not compatible with this installer. Please contact Renvinex for assistance.";
                        LogOrShowMessage(msg, "Error");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only an XML-RPC fault from the licence server blocks the upgrade. The upgrade proceeds
        /// when there is no AccountServer service or no settings file, or on any other error such
        /// as an unreachable server.
        /// </summary>
        public static bool DoLicenceVersionCheck()
        {
            try
            {
                ServiceLocator locator = new ServiceLocator(AsExecutableName, Application.DoEvents);
                locator.Locate();
                if (!locator.Found)
                {
                    return true;
                }

                var asServiceName = locator.ServiceName;
                var asSettingsFolder = Path.Combine(appDataFolder, "Garmevan Pro", asServiceName);
                var settingsfile = Path.Combine(asSettingsFolder, "Settings.xml");
                if (File.Exists(settingsfile))
                {
                    // The slave flag sent to the server is 1 only when INSTALLSLAVEACCOUNTSERVER
                    // is exactly "1", which is how SetInstallOptionTrueIfNull stores bare
                    // switches.
                    var slave = GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1" ? 1 : 0;
                    logger.Info("Reading settings file in {0}", asSettingsFolder);
                    SettingsManager.SettingsFolder = asSettingsFolder;
                    var settings = SettingsManager.Load<ASSettings>();
                    var serial = settings.ActivationKey;
                    logger.Info("Running licence server check");
                    var asx = new ASXmlRpcClient(settings.LicenceServerUrl, "<username>", "<password>");
                    // The activation key, the slave flag and this setup's version go to the
                    // server. The fault caught below is what rejects the upgrade.
                    var status = asx.CheckActivation(serial, slave, Globals.Version.ToString());
                }
            }
            catch (XmlRpcFaultException ex)
            {
                string msg = "Your activation does not allow an upgrade to this version. Please contact Renvinex for assistance.\r\n" + ex.Message;
                LogOrShowMessage(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, ex);
                logger.Error(ex, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Runs msiexec on the package and waits for it. Returns false only for a missing file; a
        /// bad exit code throws ApplicationException, which DoInstall's catch reports.
        /// </summary>
        private static bool InstallMsi(string msiPath)
        {
            if (!File.Exists(msiPath))
            {
                LogOrShowMessage("Unable to find file: " + msiPath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // The argument line is written to msiargs.txt before launching, replacing earlier
            // content, so the file holds the arguments of the last package run.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            var arguments = MsiArguments(msiPath);
            File.WriteAllText(LogPath, arguments);

            var psi = new ProcessStartInfo("msiexec.exe")
            {
                CreateNoWindow = true,
                UseShellExecute = true,
                Arguments = arguments
            };

            Process p;
            try
            {
                p = Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                // If msiexec.exe cannot be started, the package file itself is launched through
                // the shell. Its arguments are built without a path, so they carry only the base
                // features and the INSTALLFOLDER folder.
                LogOrShowMessage("Could not run msiexec.exe, running the MSI instead: " + ex.Message);
                p = Process.Start(msiPath, MsiArguments(null));
            }

            // With shell execution, Process.Start can return null. In that case the result is true
            // without any exit code check.
            if (p != null)
            {
                // Waits up to 600000 ms, which is ten minutes.
                p.WaitForExit(600000);
                var errReboot = 3010;
                var installSuccess = 1641;
                // Windows Installer defines the accepted exit codes: 0, 3010 (success, reboot
                // required) and 1641 (success, reboot started). Any other code, such as 1603,
                // throws.
                if (p.ExitCode != 0 && p.ExitCode != errReboot && p.ExitCode != installSuccess)
                {
                    throw new ApplicationException($"Failed to install MSI file {msiPath}. ({p.ExitCode})");
                }
            }

            return true;
        }

        public static bool UninstallMsis()
        {
            var pm = GetPaths();
            // This uses && so it stops early: if the AccountServer package is missing,
            // StorageServer is not uninstalled. Errors launching msiexec are written out and
            // count as failure.
            return UninstallMsi(pm.AccountServiceMsiPath) && UninstallMsi(pm.StorageServiceMsiPath);
        }

        /// <summary>
        /// Runs a quiet uninstall by package path with NO_PROMPT=TRUE. It returns true once msiexec
        /// exits, whatever its exit code, and false for a missing file or a launch error.
        /// </summary>
        private static bool UninstallMsi(string msiPath)
        {
            if (!File.Exists(msiPath))
            {
                LogOrShowMessage("Unable to find file: " + msiPath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            try
            {
                var p = Process.Start("msiexec.exe", "/qn /x \"" + msiPath + "\" NO_PROMPT=TRUE");
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each service running the executable, older storage server installs are first moved
        /// to the new folder layout and NLog config. Stopped services are then started and watched
        /// until Running. Each step's failure is logged, and a service that does not start goes
        /// into failedServices instead of throwing.
        /// </summary>
        internal static void StartServicesNamed(string name)
        {
            // Versions are read once before the loop, so every located service uses the same
            // highest-installed values.
            var upgradeStatus = DetermineUpgrades();

            var locator = new ServiceLocator(name, Application.DoEvents);
            while (locator.Locate())
            {
                try
                {
                    var version = name == AsExecutableName ? upgradeStatus.HighestVersionInstalledAs : upgradeStatus.HighestVersionInstalledSs;
                    logger.Info("Highest version installed: " + version);
					// Storage servers installed before SplitInstallerVersion get their binary path
					// and firewall rules moved to StorageServerInstallFolder. Example: with 20.5
					// installed, both this block and the NLog block below run; with 20.8, only the
					// NLog block runs.
					if (name == SsExecutableName && upgradeStatus.HighestVersionInstalledSs < Global.SplitInstallerVersion)
					{
						var storageFolder = GetPaths().StorageServerInstallFolder;
						// Every occurrence of the service's old folder in its command line is
						// replaced by the new folder, keeping the executable name and any
						// arguments.
						var updatedPath = locator.PathName.Replace(locator.ServicePath, storageFolder);
						logger.Info("Trying to update service path {0}, {1}", locator.ServiceName, updatedPath);
						var result = ServiceControl.UpdateServicePath(locator.ServiceName, updatedPath);
						logger.Info("Service path update result: {0}", result.Item2);

						logger.Info("Trying to update firewall rules for service {0}", locator.ServiceName);
						var wf = new WindowsFirewall();
						var curRules = wf.FindRulesWithAppPath(Formatting.CombinePath(locator.ServicePath, name));
						// Each rule is removed and recreated under the same name as an inbound
						// allow rule pointing at the executable in the new folder.
						foreach (var item in curRules)
						{
							logger.Info("Trying to update firewall rule {0}", item);
							wf.RemoveRule(item);
							wf.CreateRule(item, WindowsFirewall.RuleAction.Allow, WindowsFirewall.RuleDirection.Inbound, Formatting.CombinePath(storageFolder, name));
						}
					}

					// Applies to storage servers below SSNetCoreVersion, and edits the config file
					// in StorageServerInstallFolder.
					if(name == SsExecutableName && upgradeStatus.HighestVersionInstalledSs < Global.SSNetCoreVersion)
					{
						var storageFolder = GetPaths().StorageServerInstallFolder;
						var nlogconfig = Formatting.CombinePath(storageFolder, "StorageServer.NLog.config");
						logger.Info("Updating NLog config file if needed");
						try
						{
							var content = File.ReadAllText(nlogconfig);
							// The old netfx40 schema namespace is swapped for the general one, and
							// the Renvinex.Utilities extension is added before the "<targets>"
							// element. Both steps only act when needed, so a second run makes no
							// change. A missing file is only warned about.
							if (content.Contains(@"http://www.nlog-project.org/schemas/NLog.netfx40.xsd"))
							{
								logger.Info("Found old namespace in NLog config. Updating.");
								content = content.Replace(@"http://www.nlog-project.org/schemas/NLog.netfx40.xsd", @"http://www.nlog-project.org/schemas/NLog.xsd");
								File.WriteAllText(nlogconfig, content);
							}
							if (!content.Contains("Renvinex.Utilities"))
							{
								logger.Info("Missing Renvinex extensions in NLog config. Updating.");
								// The extensions block is inserted before every "<targets>"
								// occurrence, and the file is written again carrying both changes.
								content = content.Replace("<targets>",
									$"<extensions>{Environment.NewLine}" +
									$"<add assembly=\"Renvinex.Utilities\" />{Environment.NewLine}" +
									$"</extensions>{Environment.NewLine}" +
									$"<targets>"
									);
								File.WriteAllText(nlogconfig, content);
							}
						}
						catch(Exception ex)
                        {
							logger.Warn(ex, "Unable to update NLog config file");
						}
					}
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Upgrading service failed");
                }

                // Only a Stopped service is started; a service that is already running or pending
                // is left alone.
                if (locator.Controller.Status == ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        Console.WriteLine("Starting service " + locator.Controller.ServiceName);
                        locator.Controller.Start();

                        var now = DateTime.UtcNow;
                        bool gotPending = false;
                        locator.Controller.Refresh();
                        // Polls every 250 ms. A service that reached StartPending and then fell
                        // back to Stopped counts as failed at once, while one that never leaves
                        // Stopped fails only on the timeout.
                        while (locator.Controller.Status != ServiceControllerStatus.Running)
                        {
                            if (DateTime.UtcNow - now > SPService.TimespanToWaitForServices)
                            {
                                throw new Exception($"Starting service {locator.Controller.ServiceName} timed out");
                            }
                            if (gotPending && locator.Controller.Status == ServiceControllerStatus.Stopped)
                            {   // ReSharper disable once NotResolvedInText
                                throw new Exception($"Service {locator.Controller.ServiceName} failed to start");
                            }
                            if (!gotPending && locator.Controller.Status == ServiceControllerStatus.StartPending)
                            {
                                gotPending = true;
                            }
                            Thread.Sleep(250);
                            locator.Controller.Refresh();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        logger.Warn(ex.Message);
                        // After recording the failure, the loop goes on to the next located
                        // service.
                        failedServices.Add(locator.Controller.ServiceName);
                    }
                }
            }
        }

        /// <summary>
        /// The next read of LocalSqlIntances scans the registry again.
        /// </summary>
        public static void DropLocalSqlIntanceCache()
        {
            cachedLocalSqlInstances = null;
        }

        /// <summary>
        /// Extension on NameValueCollection that returns true when the named key has the exact
        /// value among its values, and false for a missing key. Values compare with ordinal,
        /// case-sensitive string equality.
        /// </summary>
        public static bool ContainsPair(this System.Collections.Specialized.NameValueCollection bindings, string name, string value)
        {
            var values = bindings.GetValues(name);
            return (values != null &&
                    Array.Exists(values, s => s == value));
        }

        /// <summary>
        /// Counts exact matches among the key's values. Example: with values a, b, a under the
        /// name, the count is 2 for a and 0 for c; a missing key gives 0.
        /// </summary>
        public static int PairCount(this System.Collections.Specialized.NameValueCollection bindings, string name, string value)
        {
            var values = bindings.GetValues(name);
            if (values != null)
            {
                return values.Count(str => str == value);
            }
            return 0;
        }

        /// <summary>
        /// Errors are logged at error level and everything else at info level, with the exception
        /// attached when given. The box is shown only outside silent mode. Because img defaults to
        /// Error, a call with only a message is logged as an error.
        /// </summary>
        public static void LogOrShowMessage(string msg, string caption = null, MessageBoxButton btn = MessageBoxButton.OK, MessageBoxImage img = MessageBoxImage.Error, MessageBoxResult res = MessageBoxResult.OK, Exception exception = null)
        {
            if (img == MessageBoxImage.Error)
            {
                logger.Error(exception, msg);
            }
            else
            {
                logger.Info(exception, msg);
            }

            if (!Silent)
            {
                MessageBox.Show(msg, caption, btn, img, res);
            }
        }

        internal static Microsoft.ApplicationInsights.TelemetryClient TelemetryClient;
    }
}
