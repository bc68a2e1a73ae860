/*
 * First wizard page: it shows whether this is a fresh install, a reinstall of the same version or
 * an upgrade from a related one, and it runs the whole upgrade itself. On the first press of an
 * upgrade, server compatibility checks run in the background and the user stays on the page. The
 * next press runs the SQL, edition and licence checks, stops the services, installs, restarts the
 * services and schedules a shutdown. Global.UpgradeCheckPage records that the checks have been
 * shown, and the Sequencer reads it to relabel the button. MainWindow must be set before the
 * checks run, because they switch that window's Next button.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard {
    /// <summary>
    /// Interaction logic for PageWelcome.xaml
    /// </summary>
    public partial class ControlWelcome : System.Windows.Controls.UserControl, IWizardPage {
        /// <summary>
        /// Owner window whose Next button the checks enable and disable; it is set through
        /// MainWindow.
        /// </summary>
        private WindowMain mainWindow;
        /// <summary>
        /// Held in a field so the scheduled shutdown timer stays referenced after OnNext returns.
        /// </summary>
        private System.Threading.Timer closeTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlWelcome"/> class.
        /// </summary>
        public ControlWelcome() {
            InitializeComponent();
        }

        #region IWizardPage Members

        /// <inheritdoc/>
        public bool Skip() {
            return false;
        }

        /// <summary>
        /// Called when 'Next' or 'Upgrade' is clicked.
        /// </summary>
        /// <returns>
        /// True if we can proceed to the next page; 
        /// False to stay in this page.
        /// </returns>
        public bool OnNext() {
            UpgradeStatus us = Global.DetermineUpgrades();
            if (us.UpgradeFromRelated) { //Upgrading
                try {
                    // If the database version check fails, the error is shown and the user stays
                    // on this page.
                    Global.VerifyDatabaseVersion();
                }
                catch (Exception e) {
                    Global.LogOrShowMessage(e.Message);
                    return false;
                }
                // Only the first press, and only when IsAsServiceAndNotSlave holds, shows the
                // checks. Returning false keeps this page open, and the Sequencer then labels the
                // button Upgrade Now.
                if (!Global.UpgradeCheckPage && //first time coming to this page
                    Global.IsAsServiceAndNotSlave()) {
                    Global.UpgradeCheckPage = true;
                    canvasUpgradeChecks.Visibility = Visibility.Visible; //show the checks
                    canvasUpgradeFromRelated.Visibility = Visibility.Collapsed; //hide the rest

                    textUpgrade.Text = "";
                    DoUpgradeChecks(); //do the checks on page load
                    
                    //upgrade if checks are successful
                    return false;
                }
                else {
                    canvasUpgradeChecks.Visibility = Visibility.Collapsed;
                    canvasUpgradeFromRelated.Visibility = Visibility.Visible;
                    
                    textUpgrade.Text = "Checking SQL version...";
                    // Each check that fails clears the status text and keeps the page open, so
                    // later checks and the install run only after every earlier check passes.
                    if (!Global.DoSqlVersionCheck()) { 
                        textUpgrade.Text = "";
                        return false; 
                    }
                    
                    textUpgrade.Text = "Checking edition...";
                    if (!Global.DoEditionCheck()) {
                        textUpgrade.Text = "";
                        return false;
                    }
                        
                    textUpgrade.Text = "Checking licence...";
                    if (!Global.DoLicenceVersionCheck()) {
                        textUpgrade.Text = "";
                        return false;
                    }

                    // Services are stopped around DoInstall and are restarted whether or not the
                    // install succeeded.
                    StopServices();
                    bool result = Global.DoInstall();
                    StartServices();
                    if (result) {
                        // One-shot timer: it fires once after 12 hours. It posts Shutdown to the
                        // UI dispatcher because the timer callback runs on a thread-pool thread.
                        closeTimer = new System.Threading.Timer(delegate(object obj) {
                            var curApp = System.Windows.Application.Current;
                            curApp.Dispatcher.BeginInvoke(new Action(() => { curApp.Shutdown(); } ));
                        }, null, new TimeSpan(12,0,0), TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite));
                    }
                    return result;
                }
            }
            else { //Not upgrading
                return true;
            }
        }

        /// <summary>Called in the event of an upgrade.</summary>
        private void StopServices() {
            textUpgrade.Text = "Stopping services...";
            // DoEvents repaints the status text before the blocking stop calls run.
            System.Windows.Forms.Application.DoEvents();
            Global.StopServicesNamed(Global.AsExecutableName);
            Global.StopServicesNamed(Global.SsExecutableName);
            textUpgrade.Text = "";
            System.Windows.Forms.Application.DoEvents();
        }

        private void StartServices() {
            textUpgrade.Text = "Starting services...";
            System.Windows.Forms.Application.DoEvents();
            Global.StartServicesNamed(Global.AsExecutableName);
            Global.StartServicesNamed(Global.SsExecutableName);
            textUpgrade.Text = "";
        }

        /// <inheritdoc/>
        public void OnInit(bool forwardDirection) {                      
            UpgradeStatus us = Global.DetermineUpgrades();
            canvasDefault.Visibility = Visibility.Visible;            
            if (us.UpgradeFromRelated) {
                canvasUpgradeChecks.Visibility = Visibility.Collapsed;
                canvasUpgradeFromRelated.Visibility = Visibility.Visible;

                canvasNotInstalled.Visibility = Visibility.Collapsed;
                canvasInstallSameAgain.Visibility = Visibility.Collapsed;

                var highestVersion = us.HighestVersionInstalled;
                // Shared through the configuration wizard's Global. For example, upgrading from
                // 5.1 to 6.0 gives the label "Upgrading from V5.1 to V6.0".
                ConfigurationWizard.Global.UpgradingFrom = highestVersion;
                this.labelNext.Content = "Upgrading from V" + highestVersion 
                                         + " to V" + us.VersionToBeInstalled;
            }
            else if (us.InstallSameAgain) {
                canvasUpgradeChecks.Visibility = Visibility.Collapsed;
                canvasUpgradeFromRelated.Visibility = Visibility.Collapsed;

                canvasNotInstalled.Visibility = Visibility.Collapsed;
                canvasInstallSameAgain.Visibility = Visibility.Visible;
                VersionRun.Text = "V" + us.VersionToBeInstalled + " is already installed.";
                
                // A reinstall hides the next label; the Sequencer also disables forward on the
                // first page in this case.
                this.labelNext.Visibility = Visibility.Collapsed;
                
            }
            else { //UpgradeFromRelated false
                canvasUpgradeFromRelated.Visibility = Visibility.Collapsed;

                canvasNotInstalled.Visibility = Visibility.Visible;
                canvasInstallSameAgain.Visibility = Visibility.Collapsed;
            }
        }

        public WindowMain MainWindow {
            set { 
                this.mainWindow = value; 
                // Both progress controls bind to the window, so the window's properties drive
                // them.
                this.progress.DataContext = this.mainWindow;
                this.progressText.DataContext = this.mainWindow;
            }
        }
        #endregion

        internal void DoSilentActions() {
        }

        /// <summary>
        /// Recheck - called when the 'Recheck' button is clicked.
        /// </summary>
        private void buttonRecheck_Click(object sender, RoutedEventArgs e) {
            this.DoUpgradeChecks();
        }

        /// <summary>
        /// Do the checks when a user clicks 'Upgrade'
        /// </summary>
        private async void DoUpgradeChecks() {
            try {
                await DoUpgradeChecksAsync();
            }
            catch (Exception e) {
                this.textResults.Text = e.Message;
                Global.LogOrShowMessage(e.Message);
            }
        }

        /// <summary>
        /// Do the checks when a user clicks 'Upgrade'
        /// </summary>
        private async Task DoUpgradeChecksAsync() {
            // Next stays disabled until the checks report, so the upgrade cannot be started while
            // they are still running.
            this.mainWindow.buttonNext.IsEnabled = false;
            this.labelUpgrade.Content = string.Empty;
            this.textResults.Text = "Checking servers for compatibility. " +
                    "Please wait while the operation completes...";
            // The compatibility check runs on a thread-pool thread so the window stays responsive.
            // Item1 decides whether Next is enabled, and Item2 is the text to show.
            var results = await Task.Run(() => Global.CheckServersForCompatibility());
            this.textResults.Text = results.Item2;
            this.mainWindow.buttonNext.IsEnabled = results.Item1;
            this.labelUpgrade.Content = Global.UpgradeLabel;
            // When no text comes back, the results text and the Recheck button are hidden.
            if (this.textResults.Text == string.Empty) {
                this.textResults.Visibility = Visibility.Collapsed;
                this.buttonRecheck.Visibility = Visibility.Collapsed;
            }
        }
    }
}
