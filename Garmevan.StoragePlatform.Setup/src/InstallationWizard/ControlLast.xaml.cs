/*
 * Final wizard page: it lists services that failed, with links to their log folders, and on Next
 * runs the configuration wizard before ending the application. If the configuration wizard returns
 * false or throws, the installed MSIs are removed through Global. The exit code is 0 on success
 * and 3548 after a failure. Silent mode reuses the same configuration run through DoSilentActions.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using System.Windows.Controls;
using System.Windows.Navigation;
using Garmevan.StoragePlatform.Setup.InstallationWizard.Properties;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard {
    /// <summary>
    /// Interaction logic for PageLast.xaml
    /// </summary>
    public partial class ControlLast : System.Windows.Controls.UserControl, IWizardPage {
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlLast"/> class.
        /// </summary>
        public ControlLast() {
            InitializeComponent();
        }

        #region IWizardPage Members

        /// <inheritdoc/>
        public bool Skip() {
            return false;
        }
        
        /// <inheritdoc/>
        public bool OnNext() {            
            // Shutdown is requested inside the try, so an exception from the configuration wizard
            // takes the cleanup path instead. Telemetry is flushed first so buffered events are
            // sent before the process ends.
            try {
                    RunConfigurationWizard();
                App.TelemetryConfiguration.TelemetryChannel.Flush();
                App.Current.Shutdown(0);
            }
            catch (Exception ex) {
                Global.LogOrShowMessage(ex.Message, "Error:", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, ex);
                    UninstallMsi();
                App.TelemetryConfiguration.TelemetryChannel.Flush();
                App.Current.Shutdown(3548);
            }

            // Application.Shutdown does not end the process at once, so this line is still
            // reached; true tells the Sequencer the move succeeded.
            return true;
        }

        /// <inheritdoc/>
        public void OnInit(bool forwardDirection) {
            canvasDefault.Visibility = Visibility.Visible;
            UpgradeStatus upgradeStatus = Global.DetermineUpgrades();
            // An upgrade shows only the second next label, while a fresh install also shows the
            // configuration label. Both branches allow moving on.
            if (upgradeStatus.UpgradeFromRelated) {
                CanGoNextChanged(true);
                labelConfiguration.Visibility = Visibility.Collapsed;
                textMigrate.Visibility = Visibility.Collapsed;
                labelNext.Visibility = Visibility.Collapsed;
                labelNext2.Visibility = Visibility.Visible;
            }
            else {
                CanGoNextChanged(true);
                labelConfiguration.Visibility = Visibility.Visible;
                textMigrate.Visibility = Visibility.Collapsed;
                labelNext.Visibility = Visibility.Visible;
                labelNext2.Visibility = Visibility.Collapsed;                
            }

            if (Global.failedServices.Count > 0) {
                labelFailed.Visibility = Visibility.Visible;
                foreach (string serviceName in Global.failedServices) {
                    Hyperlink hl = new Hyperlink(new Run(String.Format("{0} logs", serviceName)));
                    // Each failed service links to its own Logs folder under the common
                    // application data folder, at Garmevan Pro\<service name>\Logs.
                    hl.NavigateUri = new Uri(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                                        + "\\Garmevan Pro\\" + serviceName + "\\Logs");
                    hl.RequestNavigate += new RequestNavigateEventHandler((sender, e) => {
                        // The click is handled here by starting the folder path, which opens it in
                        // the shell.
                        Process.Start(e.Uri.ToString());
                    });
                    textLogs.Inlines.Add(hl);
                    textLogs.Inlines.Add(new LineBreak());
                }
                // Lets the UI process pending messages so the new links are drawn at once.
                System.Windows.Forms.Application.DoEvents();
            }
            else {
                labelFailed.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        public event DelegateMigrateCheckboxChanged CanGoNextChanged;

        /// <summary>
        /// Run the CW.
        /// </summary>
        private void RunConfigurationWizard() {
            ConfigurationWizard.WindowMain mainwnd = new ConfigurationWizard.WindowMain();            
            // In silent mode the configuration wizard runs without a window and no cancel result
            // is checked; any exception still reaches the caller.
            if (Global.Silent) {
                mainwnd.DoSilentInstall();
                return;
            }

            mainwnd.CallingWindow = System.Windows.Application.Current.MainWindow;
            mainwnd.Left = System.Windows.Application.Current.MainWindow.Left;
            mainwnd.Top = System.Windows.Application.Current.MainWindow.Top;
            bool? result = mainwnd.ShowDialog();
            // Only an explicit false result from the dialog uninstalls the MSIs; a null or true
            // result leaves the installation in place.
            if (result.HasValue && result.Value == false) {
                UninstallMsi();
            }
        }

        /// <summary>
        /// Uninstall the installed MSIs.
        /// This is called when 
        ///     - the configuration wizard was cancelled, OR
        ///     - running the configuration wizard failed
        /// </summary>
        private void UninstallMsi() {
            Global.UninstallMsis();
        }

        internal void DoSilentActions() {
            RunConfigurationWizard();
        }
    }
}
