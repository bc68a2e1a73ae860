/*
 * Shows a summary of the chosen install options and registers the selected server executables as
 * Windows services. OnInit reads the installer options from Global and writes one line per setting
 * into TextBoxOptions. OnNext first checks the database version, and unless the run is a recovery
 * it calls InstallServices. InstallServices works out the install folder, clears the configuration
 * log that ControlLast fills later, and runs each chosen executable with "-install".
 * DoSilentActions goes straight to InstallServices, with no version check and no recovery check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for PageInstall.xaml
    /// </summary>
    public partial class ControlInstall : UserControl, IWizardPage
    {
        public string LogPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Garmevan Pro" + Path.DirectorySeparatorChar + "msiargs.txt"; }
        }

        public ControlInstall()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns false, so this page is not reported as skippable.
        /// </summary>
        public bool Skip()
        {
            return false;
        }

        /// <summary>
        /// If the version check throws, its message is shown and false is returned before any
        /// service is touched. In recovery mode nothing is installed, but the call still returns
        /// true.
        /// </summary>
        public bool OnNext()
        {
            try
            {
                Global.VerifyDatabaseVersion();
            }
            catch (Exception ex)
            {
                Global.LogOrShowMessage(ex.Message);
                return false;
            }

            if (Global.AsRecovery == false)
                InstallServices();

            return true;
        }

        private void InstallServices()
        {
            // Empties ControlLast's configure log so ControlLast.OnInit only shows output from
            // this run. The directory is created first because WriteAllText does not create
            // missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(ControlLast.LogPath));
            File.WriteAllText(ControlLast.LogPath, "");

            // The INSTALLFOLDER option takes priority and the previous install location is the
            // fallback. If both are null, the ApplicationException below is thrown and no service
            // is installed.
            string amdPath = Global.GetInstallOption("INSTALLFOLDER");
            if (amdPath == null)
                amdPath = Global.GetPreviousInstallLocation();

            if (amdPath != null)
            {
                // A master or a slave AccountServer installs the same executable as a service, but
                // only the master gets the SFX copy.
                if ((Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1") || (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1"))
                {
                    InstallService(Global.GetInstallOption("AS_SERVICE_NAME"), Strings.Formatting.CombinePath(amdPath, Global.AsExecutableName));
                    if (Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1")
                        Global.CopySfxtoAs();
                }
                if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
                {
                    // The StorageServer executable is found under the folder from GetPaths, not
                    // under amdPath.
                    string ssPath = Strings.Formatting.CombinePath(Global.GetPaths().StorageServerInstallFolder, Global.SsExecutableName);
                    InstallService(Global.GetInstallOption("SS_SERVICE_NAME"), ssPath);
                }
            }
            else
            {
                throw new ApplicationException("SP install path is not known.");
            }
        }

        private void InstallService(string serviceName, string serviceExe)
        {
            // If the executable is missing, nothing happens and no error is raised; the exit code
            // of the install run is not checked either.
            if (File.Exists(serviceExe))
            {
                // Writes a per-service log under CommonApplicationData\Garmevan
                // Pro\<serviceName>\Logs. The directory is created first so the executable can
                // write its log file.
                string logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Garmevan Pro" + Path.DirectorySeparatorChar + serviceName + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + "ServiceInstall.log";
                Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                // For a service named S, the arguments are " /ServiceName=S -install /logfile="
                // followed by the quoted path CommonApplicationData\Garmevan
                // Pro\S\Logs\ServiceInstall.log.
                ProcessStartInfo info = new ProcessStartInfo(serviceExe, " /ServiceName=" + serviceName + " -install /logfile=\"" + logFile + "\"");
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                // Standard output is redirected and drained, but its content is not used.
                info.RedirectStandardOutput = true;
                using (Process process = Process.Start(info))
                {
                    // Reading to the end before WaitForExit stops the child from blocking on a
                    // full output pipe.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Rebuilds the summary text on every call, whichever direction was taken. In recovery mode
        /// the summary is a single line.
        /// </summary>
        public void OnInit(bool forwardDirection)
        {
            StringBuilder sbOptions = new StringBuilder();

            if (Global.AsRecovery)
            {
                sbOptions.AppendLine("AccountServer: All settings to be recovered from licence server.");
            }
            else
            {
                sbOptions.AppendLine("AccountServer: " + (Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1" ? "Install" : "Do not install"));
                sbOptions.AppendLine("StorageServer: " + (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1" ? "Install" : "Do not install"));
                sbOptions.AppendLine("Slave AccountServer: " + (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1" ? "Install" : "Do not install"));
                if ((Global.GetInstallOption("INSTALLACCOUNTSERVER") == "1") || (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1"))
                {
                    // Proxy lines appear only when LSUSEPROXY is "1". With auto-detect on, the
                    // host and port are left out.
                    if (Global.GetInstallOption("LSUSEPROXY") == "1")
                    {
                        if (Global.GetInstallOption("LSAUTOPROXY") == "1")
                        {
                            sbOptions.AppendLine("Licence Server Proxy: Auto detect");
                        }
                        else
                        {
                            sbOptions.AppendLine("Licence Server Proxy: " + Global.GetInstallOption("LSPROXY"));
                            sbOptions.AppendLine("Licence Server Proxy Port: " + Global.GetInstallOption("LSPROXYPORT"));
                        }
                    }
                    sbOptions.AppendLine("AccountServer Public IP Binding: " + GetIpAddressString(Global.GetInstallOption("ASPUBLICIP")));
                    sbOptions.AppendLine("AccountServer Public Port: " + Global.GetInstallOption("ASPUBLICPORT"));
                }
                if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
                {
                    sbOptions.AppendLine("Data Folder: " + Global.GetInstallOption("DATAFOLDER"));
                    sbOptions.AppendLine("StorageServer Public IP Binding: " + GetIpAddressString(Global.GetInstallOption("SSPUBLICIP")));
                    sbOptions.AppendLine("StorageServer Public Port: " + Global.GetInstallOption("SSPUBLICPORT"));
                }
            }
            TextBoxOptions.Text = sbOptions.ToString();
        }

        private string GetIpAddressString(string ip)
        {
            if (ip.Trim() == "0.0.0.0")
                return Properties.Resources.AllIPs;
            else
                return ip;
        }

        /// <summary>
        /// Used for unattended runs.
        /// </summary>
        internal void DoSilentActions()
        {
            InstallServices();
        }
    }
}
