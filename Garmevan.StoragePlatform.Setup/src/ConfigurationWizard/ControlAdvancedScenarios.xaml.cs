/*
 * Provides a wizard page where the user picks one of four server roles with radio buttons, shown
 * only when the ADVANCEDSCENARIOS install option is "1". On Next, the checked radio becomes three
 * install options: account server, storage server and slave account server, each "1" or "0". Every
 * branch also clears Global.AsRecovery. Hovering over or checking a radio shows the image chosen
 * by the radio's Tag. Moving the pointer away shows the image for whichever radio is checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard {
    /// <summary>
    /// Interaction logic for PageAdvancedScenarios.xaml
    /// </summary>
    public partial class ControlAdvancedScenarios : UserControl, Garmevan.StoragePlatform.Setup.SharedCode.IWizardPage {

        public ControlAdvancedScenarios() {
            InitializeComponent();
        }

        public bool Skip() {
            // The page is skipped when the option is missing or holds anything other than exactly
            // "1", such as "0" or "true".
            string advancedScenarios;
            return !InstallationWizard.Global.InstallOptions.TryGetValue("ADVANCEDSCENARIOS", out advancedScenarios) 
                   || advancedScenarios != "1";
        }

        public bool OnNext() {
            // Radio1 selects account and storage servers, Radio2 account only, Radio3 storage
            // only, Radio4 slave account only. If no radio is checked, nothing is written, yet
            // true is still returned and the wizard moves on.
            if (Radio1.IsChecked.Value) {
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "0");
                Global.AsRecovery = false;
            } else if (Radio2.IsChecked.Value) {
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "0");
                InstallationWizard.Global.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "0");
                Global.AsRecovery = false;
            } else if (Radio3.IsChecked.Value) {
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "0");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "1");
                InstallationWizard.Global.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "0");
                Global.AsRecovery = false;
            } else if (Radio4.IsChecked.Value) {
                InstallationWizard.Global.SetInstallOption("INSTALLACCOUNTSERVER", "0");
                InstallationWizard.Global.SetInstallOption("INSTALLSTORAGESERVER", "0");
                InstallationWizard.Global.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "1");
                Global.AsRecovery = false;
            }

            return true;
        }

        public void OnInit(bool forwardDirection) {
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e) {
            // Tag must hold text that int.Parse accepts, or this throws. The values 1 to 4 pick an
            // image, and any other integer hides them all.
            int choice = int.Parse(((Control)e.Source).Tag.ToString());
            UpdateImage(choice);
        }

        private void UpdateImage(int choice) {
            // For 1 to 4, exactly one image is visible. Any other value hides all four, including
            // the 0 that MouseLeave passes when nothing is checked. Hidden still reserves the
            // image's layout space, unlike Collapsed.
            switch (choice) {
                case 1:
                    Image1.Visibility = System.Windows.Visibility.Visible;
                    Image2.Visibility = System.Windows.Visibility.Hidden;
                    Image3.Visibility = System.Windows.Visibility.Hidden;
                    Image4.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 2:
                    Image1.Visibility = System.Windows.Visibility.Hidden;
                    Image2.Visibility = System.Windows.Visibility.Visible;
                    Image3.Visibility = System.Windows.Visibility.Hidden;
                    Image4.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 3:
                    Image1.Visibility = System.Windows.Visibility.Hidden;
                    Image2.Visibility = System.Windows.Visibility.Hidden;
                    Image3.Visibility = System.Windows.Visibility.Visible;
                    Image4.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 4:
                    Image1.Visibility = System.Windows.Visibility.Hidden;
                    Image2.Visibility = System.Windows.Visibility.Hidden;
                    Image3.Visibility = System.Windows.Visibility.Hidden;
                    Image4.Visibility = System.Windows.Visibility.Visible;
                    break;
                default:
                    Image1.Visibility = System.Windows.Visibility.Hidden;
                    Image2.Visibility = System.Windows.Visibility.Hidden;
                    Image3.Visibility = System.Windows.Visibility.Hidden;
                    Image4.Visibility = System.Windows.Visibility.Hidden;
                    break;
            }
        }

        internal void DoSilentActions() {
        }
        
        private void Radio_MouseEnter(object sender, MouseEventArgs e) {
            // Previews the image for the hovered radio without changing the selection or any
            // install option.
            int choice = int.Parse(((Control)e.Source).Tag.ToString());
            UpdateImage(choice);
        }

        private void Radio_MouseLeave(object sender, MouseEventArgs e) {
            // Stays 0 when no radio is checked, which sends UpdateImage to its hide-all branch.
            int choice = 0;

            if (Radio1.IsChecked.Value) {
                choice = 1;
            } else if (Radio2.IsChecked.Value) {
                choice = 2;
            } else if (Radio3.IsChecked.Value) {
                choice = 3;
            } else if (Radio4.IsChecked.Value) {
                choice = 4;
            }

            UpdateImage(choice);
        }
    }
}
