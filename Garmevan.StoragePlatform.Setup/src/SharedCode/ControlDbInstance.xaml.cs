using System.Linq;
using System.Windows.Controls;
using Garmevan.StoragePlatform.Setup.InstallationWizard;

namespace Garmevan.StoragePlatform.Setup.SharedCode
{
    /// <summary>
    /// Interaction logic for PageDbInstance.xaml
    /// </summary>
    public partial class ControlDbInstance : UserControl, IWizardPage
    {
        public ControlDbInstance()
        {
            InitializeComponent();
        }

        public bool Skip()
        {
            //Skip if custom database is selected (because we don't configure the database step with the SQL Combobox, so, we can't rely on the SQL combobox to copy database from Custom).
            if (Global.CustomDb)
                return true;
            //Only one option to choose from, which is the default. Simple! Skip it!
            if (Global.LocalSqlIntances.Count() <= 1)
                return true;
            //Skip if no databases are going to be installed at this stage.
            if (Global.GetInstallOption("INSTALLACCOUNTSERVER") ==
                "1" || Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") ==
                "1")
                return false;
            return true;
        }

        /// <summary>
        /// Called when the user clicks the Next button. If it returns false means it fails validation, which means the user will stay in this page if returns false.
        /// </summary>
        /// <returns></returns>
        public bool OnNext()
        {
           return SetConnectionStrings();
        }

        /// <summary>
        /// Set databases connection strings and validates that the databases are accessible based on the input. Returns false if validation fails.
        /// </summary>
        /// <returns></returns>
        private bool SetConnectionStrings()
        {
            Global.logger.Info("Setting SQL connection strings");
            Global.DatabaseDataSource = comboSql.SelectedValue.ToString();
            Global.DatabaseDataSourceReports = comboSql.SelectedValue.ToString();

            if (string.IsNullOrEmpty(Global.DatabaseName))
                Global.DatabaseName = "StoragePlatform";
            if (string.IsNullOrEmpty(Global.DatabaseDataSource))
                Global.DatabaseDataSource = @"(local)\SQLEXPRESS";

            if (string.IsNullOrEmpty(Global.DatabaseNameReports))
                Global.DatabaseNameReports = "StoragePlatformReports";
            if (string.IsNullOrEmpty(Global.DatabaseDataSourceReports))
                Global.DatabaseDataSourceReports = @"(local)\SQLEXPRESS";

            Global.SetInstallOption("CONNECTIONSTRING",
                Global.DefaultConnectionString(Global.DatabaseName, Global.DatabaseDataSource));
            Global.SetInstallOption("CONNECTIONSTRINGREPORTS",
                Global.DefaultConnectionString(Global.DatabaseNameReports,
                    Global.DatabaseDataSourceReports));

            try
            {
                ControlConnectionString.ValidateAndCreate();
            }
            catch (System.Exception ex)
            {
                Global.LogOrShowMessage(ex.Message, null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxResult.OK, ex);
                return false;
            }

            return true;
        }

        public void OnInit(bool forwardDirection)
        {
            if (comboSql.ItemsSource != Global.LocalSqlIntances)
            {
                comboSql.ItemsSource = Global.LocalSqlIntances;
                comboSql.SelectedIndex = 0;
            }
        }

        internal void DoSilentActions()
        {

        }
    }
}
