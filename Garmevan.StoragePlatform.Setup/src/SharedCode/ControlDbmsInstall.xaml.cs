/*
 * Wizard page where the database target is chosen. Radio1 uses local SQL Server instances and
 * builds connection strings for the main and reports databases, stored as install options. Radio2
 * only sets Global.CustomDb. All values live in Global, shared with the rest of the wizard, and
 * the page is skipped unless INSTALLACCOUNTSERVER or INSTALLSLAVEACCOUNTSERVER is "1".
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garmevan.StoragePlatform.Setup.InstallationWizard;

namespace Garmevan.StoragePlatform.Setup.SharedCode
{
	public partial class ControlDbmsInstall : UserControl, IWizardPage
	{
		public ControlDbmsInstall()
		{
			InitializeComponent();

			// Defaults shown in the text boxes by OnInit, and used again by SetConnectionStrings
			// when a box is left empty.
			Global.DatabaseName = "StoragePlatform";
			Global.DatabaseNameReports = "StoragePlatformReports";
		}

		public bool Skip()
		{
			return Global.GetInstallOption("INSTALLACCOUNTSERVER") != "1" && Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER") != "1";
		}

		public bool OnNext()
		{
			// Re-queries the local instances so that the count below is current.
			RefreshControlStates();
			Global.CustomDb = false;
			if (Radio1.IsChecked.Value)
			{
				var count = Global.LocalSqlIntances.Count();
				if (count < 1)
				{
					Global.LogOrShowMessage(
						"No local SQL Server instances found. Please install SQL Server locally or specify the connection strings for remote databases.");
					return false;
				}

				// Validation runs only when there is exactly one local instance. With several, the
				// strings are stored unchecked, and the data source is whatever Global already
				// holds, or (local)\SQLEXPRESS if that is empty.
				return SetConnectionStrings(count <= 1);
			}

			if (Radio2.IsChecked.Value)
			{
				Global.CustomDb = true;
				return true;
			}

			return false;
		}

		private bool SetConnectionStrings(bool validate)
		{
			Global.logger.Info("Setting SQL connection strings. validate = " + validate);

			Global.DatabaseName = textDb1.Text;
			Global.DatabaseNameReports = textDb2.Text;

			if (string.IsNullOrEmpty(Global.DatabaseName))
			{
				Global.DatabaseName = "StoragePlatform";
			}
			if (string.IsNullOrEmpty(Global.DatabaseDataSource))
			{
				Global.DatabaseDataSource = "(local)\\SQLEXPRESS";
			}
			if (string.IsNullOrEmpty(Global.DatabaseNameReports))
			{
				Global.DatabaseNameReports = "StoragePlatformReports";
			}
			if (string.IsNullOrEmpty(Global.DatabaseDataSourceReports))
			{
				Global.DatabaseDataSourceReports = "(local)\\SQLEXPRESS";
			}

			Global.SetInstallOption("CONNECTIONSTRING",
				Global.DefaultConnectionString(Global.DatabaseName, Global.DatabaseDataSource));
			Global.SetInstallOption("CONNECTIONSTRINGREPORTS",
				Global.DefaultConnectionString(Global.DatabaseNameReports, Global.DatabaseDataSourceReports));

			if (validate)
			{
				try
				{
					// Any exception from validation is shown to the user and keeps the wizard on
					// this page.
					ControlConnectionString.ValidateAndCreate();
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
					return false;
				}
			}

			return true;
		}

		public void OnInit(bool forwardDirection)
		{
			RefreshControlStates();
			textDb1.Text = Global.DatabaseName;
			textDb2.Text = Global.DatabaseNameReports;
			// A single local instance becomes the data source for both databases. With more than
			// one, the data sources are left unchanged.
			if (Global.LocalSqlIntances.Count() == 1)
			{
				Global.DatabaseDataSource = Global.LocalSqlIntances.First();
				Global.DatabaseDataSourceReports = Global.DatabaseDataSource;
			}
		}

		internal void DoSilentActions()
		{
		}

		void RefreshControlStates()
		{
			Global.DropLocalSqlIntanceCache();
			var hasLocalSqlInstances = Global.LocalSqlIntances.Skip(0).Any();
			RefreshButton.Visibility = hasLocalSqlInstances ? Visibility.Collapsed : Visibility.Visible;
			Radio1.Visibility = hasLocalSqlInstances ? Visibility.Visible : Visibility.Collapsed;
			// When Radio1 is collapsed, the negative top margin moves Radio2 up into its place.
			Radio2.Margin = hasLocalSqlInstances ? new Thickness(0) : new Thickness(0, -21, 0, 0);
			NoLocalSqlMessage1.Visibility = NoLocalSqlMessage2.Visibility = NoLocalSqlMessage3.Visibility =
				hasLocalSqlInstances ? Visibility.Collapsed : Visibility.Visible;
			HasLocalSqlMessage1.Visibility = HasLocalSqlMessage2.Visibility = HasLocalSqlMessage3.Visibility =
				hasLocalSqlInstances ? Visibility.Visible : Visibility.Collapsed;
		}

		void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			RefreshControlStates();
		}
	}

	public class VisibilityValueConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (targetType != typeof(Visibility))
				throw new InvalidOperationException("The target must be of type Visibility");

			// The value must be a bool or the cast throws. False gives Hidden, which keeps the
			// element's layout space.
			var doVisible = (bool)value;

			return doVisible ? Visibility.Visible : Visibility.Hidden;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Conversion works in one direction only.
			throw new NotSupportedException();
		}
	}
}
