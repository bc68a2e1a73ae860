/*
 * Handles the welcome page of the setup wizard and turns the user's choice into install options on
 * the shared InstallationWizard.Global. On Next it clears recovery mode, checks for a detected
 * upgrade, and then writes the option flags for the chosen setup type. For a silent run,
 * DoSilentActions copies the server flags from the command line and falls back to installing the
 * account and storage servers.
 */
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using System.Windows.Controls;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for ControlWelcome.xaml
    /// </summary>
    public partial class ControlWelcome : UserControl, Garmevan.StoragePlatform.Setup.SharedCode.IWizardPage
    {
        #region IWizardPage Members

        public bool Skip()
        {
            return false;
        }

        public bool OnNext()
        {
            Global.AsRecovery = false;
            UpgradeStatus DetectedUpgrades = InstallationWizard.Global.DetermineUpgrades();
            // The upgrade check comes first, so a same-version reinstall forces advanced scenarios
            // whatever radio button is selected.
            if (DetectedUpgrades.InstallSameAgain)
            {
                InstallationWizard.Global.SetInstallOption("ADVANCEDSCENARIOS", "1");
            }
            else if (choiceTypical.IsChecked.Value)
            {
                // All four flags are written, so a Typical choice overwrites values left from an
                // earlier Advanced pass through this page.
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "0");
                InstallationWizard.Global.SetInstallOption("ADVANCEDSCENARIOS", "0");
            }
            else if (choiceAdvanced.IsChecked.Value)
            {
                InstallationWizard.Global.SetInstallOption("ADVANCEDSCENARIOS", "1");                
            }

            // The result is always true, so the sequencer always leaves this page; if neither
            // choice is checked, no option is set.
            return true;
        }

        public void OnInit(bool forwardDirection)
        {
            canvasNotInstalled.Visibility = System.Windows.Visibility.Visible;
        }

        #endregion

        #region constructor

        public ControlWelcome()
        {
            this.InitializeComponent();
        }

        #endregion

        internal void DoSilentActions()
        {
            InstallationWizard.Global.TransferCommandLineParamToInstallOptions("INSTALLACCOUNTSERVER");
            InstallationWizard.Global.TransferCommandLineParamToInstallOptions("INSTALLSTORAGESERVER");
            InstallationWizard.Global.TransferCommandLineParamToInstallOptions("INSTALLSLAVEACCOUNTSERVER");
            // Defaults apply only when none of the three keys is present. For example, passing
            // just INSTALLSTORAGESERVER=0 leaves the account server unset.
            if (!InstallationWizard.Global.InstallOptions.ContainsKey("INSTALLACCOUNTSERVER")
                && !InstallationWizard.Global.InstallOptions.ContainsKey("INSTALLSLAVEACCOUNTSERVER")
                && !InstallationWizard.Global.InstallOptions.ContainsKey("INSTALLSTORAGESERVER")
                )
            {
                //Nothing set
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "1");
            }

        }
    }
}
