/*
 * Final wizard page: it shows a one-time code and can launch a console installer found next to the
 * setup package. OnInit decides whether the code is shown. When it is, it loads or creates the
 * server GUID of the installed role and shows the part before the first dash. OnInit also points
 * consoleFolder at Global.SfxLocation once, and shows the console checkbox only if a matching
 * executable exists there. OnNext starts that executable when the box is ticked, and the page
 * always lets the wizard finish.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for PageCongratulations.xaml
    /// </summary>
    public partial class ControlCongratulations : IWizardPage
    {
        /// <summary>
        /// Stays null until the first OnInit, so a value set earlier is kept.
        /// </summary>
        private string consoleFolder;

        public ControlCongratulations()
        {
            InitializeComponent();
        }

        public bool Skip()
        {
            return false;
        }

        public bool OnNext()
        {
            if (CheckBoxConsole.IsChecked != null && (bool)(CheckBoxConsole.IsChecked))
                RunConsoleInstaller();
            return true;
        }

        public void RunConsoleInstaller()
        {
            // The checkbox is checked again here because this method is public and can be called
            // apart from OnNext.
            if (CheckBoxConsole.IsChecked != null && (bool)(CheckBoxConsole.IsChecked))
            {
                if (Directory.Exists(consoleFolder))
                {
                    var consoleInstaller = FindFirstConsoleExecutable(consoleFolder);
                    if (null != consoleInstaller)
                        try
                        {
                            // A start failure is only written to the console; OnNext still returns
                            // true and the wizard goes on.
                            System.Diagnostics.Process.Start(consoleInstaller);
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine(e);
                        }
                }
            }
        }

        private bool FoundConsoleInstaller()
        {
            if (Directory.Exists(consoleFolder))
            {
                var consoleInstaller = FindFirstConsoleExecutable(consoleFolder);
                if (null != consoleInstaller) return true;
            }
            return false;
        }

        private string FindFirstConsoleExecutable(string folder)
        {
            // A three-letter extension pattern can also match longer extensions such as ".exe1",
            // so the loop returns only a file whose extension is exactly .exe.
            var files = Directory.GetFiles(folder, "*console*.exe", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
                if (Path.GetExtension(file).ToLower() == ".exe")
                    return file;
            return null;
        }

        /// <summary>
        /// Storage server wins when both it and a slave account server are installed. The settings
        /// folder is set before Load because Load reads from it. A missing GUID is created and
        /// saved, so later runs show the same code. Neither role gives "".
        /// </summary>
        private string GetServerOtp()
        {
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                Renvinex.Utilities.Settings.SettingsManager.SettingsFolder = Renvinex.Utilities.Strings.Formatting.CombinePath(Global.SettingsRoot, Global.GetInstallOption("SS_SERVICE_NAME"));
                var ssSettings = Renvinex.Utilities.Settings.SettingsManager.Load<SSSettings>();
                if (string.IsNullOrEmpty(ssSettings.ServerGuid))
                {
                    ssSettings.ServerGuid = Guid.NewGuid().ToString();
                    Renvinex.Utilities.Settings.SettingsManager.Save(ssSettings);
                }
                // For a GUID like "1a2b3c4d-..." this returns "1a2b3c4d", the first eight hex
                // digits.
                return ssSettings.ServerGuid.Remove(ssSettings.ServerGuid.IndexOf('-'));
            }
            else if (Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1")
            {
                Renvinex.Utilities.Settings.SettingsManager.SettingsFolder = Renvinex.Utilities.Strings.Formatting.CombinePath(Global.SettingsRoot, Global.GetInstallOption("AS_SERVICE_NAME"));
                var asSettings = Renvinex.Utilities.Settings.SettingsManager.Load<ASSettings>();
                if (string.IsNullOrEmpty(asSettings.ServerGuid))
                {
                    asSettings.ServerGuid = Guid.NewGuid().ToString();
                    Renvinex.Utilities.Settings.SettingsManager.Save(asSettings);
                }
                return asSettings.ServerGuid.Remove(asSettings.ServerGuid.IndexOf('-'));
            }
            return "";
        }

        /// <summary>
        /// False only when a primary account server is installed without the slave option.
        /// </summary>
        internal static bool ShouldShowOtp()
        {
            // don't display otp for Account Server because, we'll be conected to the primary one
            return Global.GetInstallOption("INSTALLACCOUNTSERVER") != "1" || Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") == "1";
        }

        public void OnInit(bool forwardDirection)
        {
            if (ShouldShowOtp())
                LabelOTP.Content = GetServerOtp();
            else
                canvasOTP.Visibility = Visibility.Hidden;

            if (consoleFolder == null)
                consoleFolder = Global.SfxLocation;

            CheckBoxConsole.Visibility = FoundConsoleInstaller() ? Visibility.Visible : Visibility.Hidden;
        }

        internal void DoSilentActions()
        {
        }
    }
}
