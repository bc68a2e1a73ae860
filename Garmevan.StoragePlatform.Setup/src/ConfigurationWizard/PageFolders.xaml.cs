/*
 * Setup page for the storage server's data folder, skipped when no storage server is installed.
 * OnInit shows the folder controls for a storage install, fills in a default folder when none was
 * stored, and loads DATAFOLDER into the text box. The browse button only updates the text box.
 * OnNext copies the text box to DATAFOLDER, or clears the option for installs without a storage
 * server.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard.Properties;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Garmevan.StoragePlatform.Setup.SharedCode;

namespace Garmevan.StoragePlatform.Setup.ConfigurationWizard
{
    /// <summary>
    /// Interaction logic for PageFolders.xaml
    /// </summary>
    public partial class ControlFolders : IWizardPage
    {
        public ControlFolders()
        {
            InitializeComponent();
        }

        public bool Skip()
        {
            // Check that there's Storage Server involved
            return Global.GetInstallOption("INSTALLSTORAGESERVER") != "1";
        }

        public bool OnNext()
        {
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                Global.SetInstallOption("DATAFOLDER", TextBoxData.Text);
            }
            else
            {
                Global.ClearInstallOption("DATAFOLDER");
            }
            return true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            dialog.Description = Properties.Resources.ChooseAFolder;
            // The dialog starts from the stored option rather than the text box, so an unsaved
            // typed path is not used as its start.
            dialog.SelectedPath = Global.GetInstallOption("DATAFOLDER");
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TextBoxData.Text = dialog.SelectedPath;
            }
        }

        private void PageFolders_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void OnInit(bool forwardDirection)
        {
            if (Global.GetInstallOption("INSTALLSTORAGESERVER") == "1")
            {
                TextBoxData.Visibility = Visibility.Visible;
                buttonData.Visibility = Visibility.Visible;
                labelData.Visibility = Visibility.Visible;
            }
            else
            {
                TextBoxData.Visibility = Visibility.Hidden;
                buttonData.Visibility = Visibility.Hidden;
                labelData.Visibility = Visibility.Hidden;
            }
            // The default is set only when the key is missing, so a stored value, even an empty
            // one, is kept when the page is revisited.
            if(Global.GetInstallOption("INSTALLSTORAGESERVER") == "1" && !Global.InstallOptions.ContainsKey("DATAFOLDER"))
            {
                Global.SetDefaultDataFolder();
            }
            TextBoxData.Text = Global.GetInstallOption("DATAFOLDER");
        }

        internal void DoSilentActions()
        {
            // Silent installs skip the page, so both folder values come only from the command line
            // here.
            Global.TransferCommandLineParamToInstallOptions("INSTALLFOLDER");
            Global.TransferCommandLineParamToInstallOptions("DATAFOLDER");
        }
    }
}
