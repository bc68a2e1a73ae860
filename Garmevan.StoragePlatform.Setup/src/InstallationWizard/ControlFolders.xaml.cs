/*
 * Lets the user choose the install folder, stores it as the INSTALLFOLDER install option and
 * starts the installation when Next is pressed. Global holds that option and reports whether a
 * related or identical installation already exists; in that case Skip hides this page and OnInit
 * locks the folder box.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using Garmevan.StoragePlatform.Setup.SharedCode;
using Garmevan.StoragePlatform.Setup.InstallationWizard.Properties;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard {
    /// <summary>
    /// Interaction logic for PageFolders.xaml
    /// </summary>
    public partial class ControlFolders : System.Windows.Controls.UserControl, IWizardPage {
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlFolders"/> class.
        /// </summary>
        public ControlFolders() {
            InitializeComponent();
        }

        #region IWizardPage Members

        /// <inheritdoc/>
        public bool Skip() {
            // The page is skipped when upgrading from a related version or reinstalling the same
            // one, so the existing folder is used.
            var upgradeStatus = Global.DetermineUpgrades();
            bool upgrading = upgradeStatus.UpgradeFromRelated || upgradeStatus.InstallSameAgain;
            return upgrading;
        }

        /// <inheritdoc/>
        public bool OnNext() {
            // The option is stored before DoInstall so the install sees the folder typed here;
            // DoInstall's result decides whether the wizard leaves this page.
            Global.SetInstallOption("INSTALLFOLDER", TextBoxInstall.Text);
            return Global.DoInstall();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            FolderBrowserDialog FolderBrowserDialog1 = new FolderBrowserDialog();
            FolderBrowserDialog1.Description = Properties.Resources.ChooseAFolder;
            // The dialog starts at the stored option rather than at the text box, and the box
            // changes only when the user confirms with OK.
            FolderBrowserDialog1.SelectedPath = Global.GetInstallOption("INSTALLFOLDER");
            if (FolderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                TextBoxInstall.Text = FolderBrowserDialog1.SelectedPath;
            }
        }

        /// <inheritdoc/>
        public void OnInit(bool forwardDirection) {
                TextBoxInstall.Text = Global.GetInstallOption("INSTALLFOLDER");

            UpgradeStatus upgradeStatus = Global.DetermineUpgrades();
            if (upgradeStatus.UpgradeFromRelated || upgradeStatus.InstallSameAgain) {
                TextBoxInstall.IsEnabled = false;
                labelPrompt.Content = "Folder where installation was found:";
            }
        }

        #endregion

        internal void DoSilentActions() {
            Global.TransferCommandLineParamToInstallOptions("INSTALLFOLDER");
            try {
                Global.DoInstall();
            }
            catch (Exception exception) {
                // Only the message of the original failure is kept, prefixed with [Msi] so that
                // silent-mode errors show which step raised them.
                throw new ApplicationException("[Msi] " + exception.Message);
            }
        }
    }
}
