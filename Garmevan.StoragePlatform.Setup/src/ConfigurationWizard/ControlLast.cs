/*
 * Runs the final configuration of the servers, shows its log, and can then start the installed
 * services. OnInit calls DoConfiguration, which writes the database connection strings into the
 * AccountServer's config file. It then runs the AccountServer and StorageServer executables with
 * "-Configure" argument lines and appends their output to LogPath. OnInit reads that log back and
 * colours each line by its markers. On Next, DoFinalSteps starts each chosen service and polls
 * until it runs, stops, or TryingToExit is set. ConfigureArguments builds the argument lines; for
 * a combined AccountServer and StorageServer install, it registers the StorageServer with a GUID
 * kept in the StorageServer's settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ServiceProcess;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for PageLast.xaml
    /// </summary>
    public partial class ControlLast : UserControl, IWizardPage
    {
        /// <summary>
        /// These Process objects are reused; DoConfiguration replaces their StartInfo before each
        /// start.
        /// </summary>
        private readonly Process asProcess = new Process();
        private readonly Process ssProcess = new Process();
        /// <summary>
        /// Must be set before DoFinalSteps runs, because that method sets its Cursor without
        /// checking for null.
        /// </summary>
        public Window MainWindow;

        /// <summary>
        /// When this is true, the start-up polling loops in DoFinalSteps stop waiting even if a
        /// service is not yet running.
        /// </summary>
        public bool TryingToExit;

        /// <summary>
        /// Static so that ControlInstall can empty the same file before the configuration runs
        /// append to it.
        /// </summary>
        public static string LogPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Renvinex Backup Pro" + Path.DirectorySeparatorChar + "SPInstaller" + Path.DirectorySeparatorChar + "configurelog.txt"; }
        }

        public ControlLast()
        {
            InitializeComponent();
            progressBar.Visibility = Visibility.Hidden;
        }

        public bool Skip()
        {
            return true;
        }

        /// <summary>
        /// Any exception that escapes DoFinalSteps is logged or shown, and false is returned.
        /// </summary>
        public bool OnNext()
        {
            try
            {
                return DoFinalSteps();
            }
            catch (Exception ex)
            {
                Global.LogOrShowMessage("Exception: " + ex.Message, "Exception", exception: ex);
            }

            return false;
        }

        private bool DoFinalSteps()
        {
            // A recovery run starts no services and succeeds at once.
            if (Global.AsRecovery)
                return true;

            MainWindow.Cursor = Cursors.Wait;
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                if (StartServices.IsChecked.Value)
                {
                    progressBar.Visibility = Visibility.Visible;
                    string serviceName = Global.GetInstallOption("SS_SERVICE_NAME");
                    try
                    {
                        // The outer catch covers failures to read the status, for example when no
                        // service of that name exists. The inner catch covers start-up failures.
                        ServiceController controller = new ServiceController(serviceName);
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            try
                            {
                                // Start is only called from Stopped. A service in a pending state
                                // is waited on without another start request.
                                if (controller.Status == ServiceControllerStatus.Stopped)
                                    controller.Start();

                                // Polls every 100 ms. DoEvents keeps the window responsive, and
                                // Refresh is needed because Status is cached. The loop has no
                                // timeout: it ends only on Running, on Stopped (which throws into
                                // the catch below), or when TryingToExit is set.
                                while (controller.Status != ServiceControllerStatus.Running && !TryingToExit)
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                    System.Threading.Thread.Sleep(100);
                                    controller.Refresh();
                                    if (controller.Status == ServiceControllerStatus.Stopped)
                                        throw new ApplicationException(controller.ServiceName + " failed to start. See the logs for more info.");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine(ex);
                                Global.LogOrShowMessage(controller.ServiceName + " failed to start. See the logs for more info.", icon: MessageBoxImage.Error, exception: ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        Global.LogOrShowMessage(serviceName + " failed to start. See the logs for more info.", icon: MessageBoxImage.Error, exception: ex);
                    }
                }
            }
            // Same start-and-wait sequence for the AccountServer, used for both master and slave.
            // Failures here show only the exception message and do not write to Console.Error.
            if ((Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1") || (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1"))
            {
                if (StartServices.IsChecked.Value)
                {
                    progressBar.Visibility = Visibility.Visible;
                    string serviceName = Global.GetInstallOption("AS_SERVICE_NAME");
                    try
                    {
                        ServiceController controller = new ServiceController(serviceName);
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            try
                            {
                                if (controller.Status == ServiceControllerStatus.Stopped)
                                    controller.Start();

                                while (controller.Status != ServiceControllerStatus.Running && !TryingToExit)
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                    System.Threading.Thread.Sleep(100);
                                    controller.Refresh();
                                    if (controller.Status == ServiceControllerStatus.Stopped)
                                        throw new ApplicationException(controller.ServiceName + " failed to start. Please see the logs for more info.");
                                }
                            }
                            catch (Exception ex)
                            {
                                Global.LogOrShowMessage(ex.Message, exception: ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.LogOrShowMessage(ex.Message, exception: ex);
                    }
                }
            }
            // Restores the cursor and hides the progress bar once both service blocks are done,
            // whether or not the starts succeeded.
            MainWindow.Cursor = Cursors.Arrow;
            progressBar.Visibility = Visibility.Hidden;
            return true;
        }

        /// <summary>
        /// Runs the whole configuration again each time the page is entered, then rebuilds the log
        /// view from the file.
        /// </summary>
        public void OnInit(bool forwardDirection)
        {
            DoConfiguration();
            // The whole file is shown. Only ControlInstall.InstallServices empties it, so earlier
            // content stays in recovery mode.
            string[] lines = File.ReadAllLines(LogPath);
            Log.Blocks.Clear();
            foreach (var line in lines)
            {
                var paragraph = new Paragraph();
                paragraph.FontFamily = new FontFamily("Courier New");
                paragraph.FontSize = 12;
                // Lines with "<<OK>>" turn green and lines with "<<Failed>>" or "<<FAILED>>" turn
                // red; the check is case-sensitive, so only those two spellings of failure match.
                if (line.Contains("<<OK>>"))
                    paragraph.Foreground = Brushes.Green;
                else if (line.Contains("<<Failed>>") || line.Contains("<<FAILED>>"))
                    paragraph.Foreground = Brushes.Red;
                else
                    paragraph.Foreground = Brushes.Black;
                paragraph.ContentEnd.InsertTextInRun(line);
                Log.Blocks.Add(paragraph);
            }
        }

        private void DoConfiguration()
        {
            // The directory must exist before the AppendAllText calls below. An existing log is
            // kept and appended to.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            if (!File.Exists(LogPath))
                File.WriteAllText(LogPath, "");
            // The connection strings are saved into the AccountServer's config file before either
            // executable runs.
            SetConnectionStrings();

            if ((Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1") || (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1"))
            {
                File.AppendAllText(LogPath, "Configure AccountServer process" + Environment.NewLine);
                // Here the executable path joins INSTALLFOLDER with a separator directly. The
                // StorageServer path below comes from GetPaths instead.
                asProcess.StartInfo = new ProcessStartInfo(Global.GetInstallOption("INSTALLFOLDER") + Path.DirectorySeparatorChar + Global.AsExecutableName, ConfigureArguments.GetASArguments());
                asProcess.StartInfo.UseShellExecute = false;
                asProcess.StartInfo.CreateNoWindow = true;
                asProcess.StartInfo.RedirectStandardOutput = true;
                asProcess.Start();
                // Output is read to the end before waiting for exit, so the child never blocks
                // on a full pipe buffer.
                string asOutput = asProcess.StandardOutput.ReadToEnd();
                // The exit code is not checked. Whatever the run printed is appended to the log,
                // and OnInit colours it from its markers.
                asProcess.WaitForExit();
                File.AppendAllText(LogPath, asOutput);
            }
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                File.AppendAllText(LogPath, "Configure StorageServer process" + Environment.NewLine);
                ssProcess.StartInfo = new ProcessStartInfo(Strings.Formatting.CombinePath(Global.GetPaths().StorageServerInstallFolder, Global.SsExecutableName), ConfigureArguments.GetSSArguments());
                ssProcess.StartInfo.UseShellExecute = false;
                ssProcess.StartInfo.CreateNoWindow = true;
                ssProcess.StartInfo.RedirectStandardOutput = true;
                ssProcess.Start();
                string ssOutput = ssProcess.StandardOutput.ReadToEnd();
                ssProcess.WaitForExit();
                File.AppendAllText(LogPath, ssOutput);
            }
        }

        private void SetConnectionStrings()
        {
            File.AppendAllText(LogPath, "Setting SQL Connection strings" + Environment.NewLine);
            // Opens the .config file that belongs to the AccountServer executable in the install
            // folder.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Strings.Formatting.CombinePath(Global.GetInstallOption("INSTALLFOLDER"), Global.AsExecutableName));
            ApplyConnectionString(config, "CONNECTIONSTRING", "BackupServer");
            ApplyConnectionString(config, "CONNECTIONSTRINGREPORTS", "ReportServer");
            // Both entries have to be set before this single Save writes them to the file.
            config.Save();
        }

        private void ApplyConnectionString(System.Configuration.Configuration config, string installerKey, string connectionStringName)
        {
            string connString = Global.GetInstallOption(installerKey);

            // Parses the installer value so a Provider pair can be removed. If there was one, the
            // string is rebuilt by the builder without it; if not, the original text is kept
            // unchanged.
            DbConnectionStringBuilder strBuilder = new DbConnectionStringBuilder { ConnectionString = connString };
            if (strBuilder.Remove(keyword: "Provider"))
                connString = strBuilder.ConnectionString;

            // The config must already hold an entry with this name; the indexer gives null for an
            // unknown name, and the assignment would then throw.
            config.ConnectionStrings.ConnectionStrings[connectionStringName].ConnectionString = connString;
        }

        /// <summary>
        /// DoFinalSteps still reads the StartServices checkbox and MainWindow, so both must be
        /// usable on this path too.
        /// </summary>
        internal void DoSilentActions()
        {
            DoConfiguration(); //set connection strings, configure SS and AS

            //DoFinalSteps() starts the services
            if (DoFinalSteps() == false)
                throw new ApplicationException("Final steps failed.");
        }
    }

    /// <summary>
    /// The argument lines of the AccountServer and StorageServer -Configure runs that the last page
    /// starts. They need no window, so they stand beside the page rather than in it.
    /// </summary>
    internal static class ConfigureArguments
    {
        /// <summary>
        /// Both GUID methods point the settings manager at CommonApplicationData\Garmevan Pro\&lt;SS
        /// service name&gt;. They change that global folder as a side effect.
        /// </summary>
        public static string GetStorageServerGuid()
        {
            string programDataLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string ssServiceName = Global.GetInstallOption("SS_SERVICE_NAME");
            SettingsManager.SettingsFolder = Strings.Formatting.CombinePaths(programDataLocation, "Garmevan Pro", ssServiceName);
            // On a new install the loaded ServerGuid can be null or empty; GetASArguments checks
            // for that case.
            SSSettings settings = SettingsManager.Load<SSSettings>();
            return settings.ServerGuid;
        }

        public static void SetStorageServerGuid(string guid)
        {
            string programDataLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string ssServiceName = Global.GetInstallOption("SS_SERVICE_NAME");
            SettingsManager.SettingsFolder = Strings.Formatting.CombinePaths(programDataLocation, "Garmevan Pro", ssServiceName);
            SSSettings settings = SettingsManager.Load<SSSettings>();
            settings.ServerGuid = guid;
            // Saves into the folder that was set just above, under the current StorageServer
            // service name.
            SettingsManager.Save(settings);
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line. A run of n
        /// backslashes before a quote becomes 2n+1 backslashes, so the quote stays literal. Other
        /// backslashes are left alone, and trailing ones are doubled so they do not escape the
        /// caller's closing quote. For example, x"y becomes x\"y, and C:\d\ becomes C:\d\\. Null or
        /// empty input is returned unchanged.
        /// </summary>
        internal static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// The arguments are the service name, then -Configure, then KEY=VALUE pairs. The IP and
        /// port are not quoted.
        /// </summary>
        internal static string GetSSArguments()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" -ServiceName=" + Global.GetInstallOption("SS_SERVICE_NAME"));
            sb.Append(" -Configure ");
            sb.Append(" ADMINPASSWORD=\"" + EscapeArgument(Global.GetInstallOption("ADMINPASSWORD")) + "\" ");
            string dfolder = Global.GetInstallOption("DATAFOLDER");
            // DATAFOLDER is not passed through EscapeArgument, so its trailing backslashes are cut
            // off to keep them from escaping the closing quote.
            if (dfolder != null)
                sb.Append("DATAFOLDER=\"" + dfolder.TrimEnd('\\') + "\" ");
            sb.Append(" SSPUBLICIP=" + Global.GetInstallOption("SSPUBLICIP") + " ");
            sb.Append(" SSPUBLICPORT=" + Global.GetInstallOption("SSPUBLICPORT") + " ");
            
            return sb.ToString();
        }

        internal static string GetASArguments()
        {
            StringBuilder sb = new StringBuilder();
            // Both connection strings are always sent, escaped and quoted, in recovery and normal
            // runs alike.
            sb.Append(" CONNECTIONSTRING=\"" + EscapeArgument(Global.GetInstallOption("CONNECTIONSTRING")) + "\" ");
            sb.Append(" CONNECTIONSTRINGREPORTS=\"" + EscapeArgument(Global.GetInstallOption("CONNECTIONSTRINGREPORTS")) + "\" ");
            if (Global.GetInstallOption("LSUSEPROXY") == "1")
            {
                if (Global.GetInstallOption("LSAUTOPROXY") == "1")
                {
                    sb.Append(" LSAUTOPROXY=1 ");
                }
                else
                {
                    sb.Append(" LSAUTOPROXY=0 ");
                    sb.Append(" LSPROXY=" + Global.GetInstallOption("LSPROXY") + " ");
                    sb.Append(" LSPROXYPORT=" + Global.GetInstallOption("LSPROXYPORT") + " ");
                }
            }
            // A recovery run sends only the admin password, the activation key and the recover
            // flag after the connection and proxy settings. It sends no service name and no
            // -Configure.
            if (Global.AsRecovery)
            {
                sb.Append(" -settings.AdminPass=\"" + EscapeArgument(Global.GetInstallOption("ADMINPASSWORD")) + "\"");
                sb.Append(" -settings.ActivationKey=" + Global.GetInstallOption("KEY"));
                sb.Append(" -RecoverFromStorageServer");
            }
            else
            {
                // Accepts the switch with or without a leading dash, and treats missing
                // command-line parameters as no switch.
                bool manualActivation = Global.CommandLineParams != null && (Global.CommandLineParams.ContainsKey("ManualActivation") || Global.CommandLineParams.ContainsKey("-ManualActivation"));
                if (manualActivation)
                    sb.Append(" -ManualActivation ");
                sb.Append(" -ServiceName=" + Global.GetInstallOption("AS_SERVICE_NAME"));
                sb.Append(" -settings.BindLocal=true");
                sb.Append($" -settings.IsSlave={(Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1" ? "True" : "False")} ");
                sb.Append(" -Configure ");
                sb.Append(" ADMINPASSWORD=\"" + EscapeArgument(Global.GetInstallOption("ADMINPASSWORD")) + "\" ");
                sb.Append(" KEY=" + Global.GetInstallOption("KEY") + " ");
                sb.Append(" ALLOWSTATS=" + Global.GetInstallOption("ALLOWSTATS") + " ");
                sb.Append(" ASPUBLICIP=" + Global.GetInstallOption("ASPUBLICIP") + " ");
                sb.Append(" ASPUBLICPORT=" + Global.GetInstallOption("ASPUBLICPORT") + " ");

                // Only a master AccountServer installed with a StorageServer on the same machine
                // gets that StorageServer added, as guid@ip:port.
                if (Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1" && Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
                {
                    string ip = (Strings.CSV.CSVtoList<string>(Global.GetInstallOption("SSPUBLICIP")))[0];
                    if (ip == "0.0.0.0")
                    {
                        var entry = Dns.GetHostEntry(Dns.GetHostName());
                        for (int i = 0; i < entry.AddressList.Length; i++)
                        {
                            if (entry.AddressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                ip = entry.AddressList[i].ToString();
                                break;
                            }
                        }
                    }
                    IPAddress ipAddr;
                    // If the chosen entry is not a valid IP address, for example a host name, no
                    // StorageServerToAdd argument is added.
                    if (IPAddress.TryParse(ip, out ipAddr))
                    {
                        string port = Global.GetInstallOption("SSPUBLICPORT");
                        // A newly generated GUID is stored in the StorageServer settings before it
                        // is used, so later configuration runs read back and send the same GUID.
                        string guid = GetStorageServerGuid();
                        if (guid.IsNullOrEmpty())
                        {
                            //This is a new install, need to generate a GUID for this storage server.
                            guid = Guid.NewGuid().ToString();
                            SetStorageServerGuid(guid);
                        }
                        sb.Append(" settings.StorageServerToAdd=");
                        sb.Append(guid);
                        sb.Append('@');
                        sb.Append(ip);
                        sb.Append(':');
                        sb.Append(port);
                        sb.Append(' ');
                    }
                }
            }            
            return sb.ToString();
        }
    }
}
