/*
 * A wizard page that collects two SQL Server connection strings, one for the main database and one
 * for reports, and makes sure both databases exist before storing the strings as install options.
 * ValidateStrings builds a master-database connection for each string through GetMasterString.
 * EnsureDatabaseExists then checks for the Initial Catalog named in that string and creates the
 * database if it is missing. Two click handlers write the current string into a .udl file, open
 * the OLE DB data link dialog through rundll32, and read the edited string back. ValidateAndCreate
 * does the same check without UI for silent installs.
 */
using System;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Garmevan.StoragePlatform.Setup.InstallationWizard;

namespace Garmevan.StoragePlatform.Setup.SharedCode
{
	#region ControlConnectionString
	public partial class ControlConnectionString : UserControl, IWizardPage
	{
		/// <summary>
		/// Counts rejected OnNext attempts on this page instance; it is never reset, and on the
		/// fifth failure OnNext lets the wizard move on anyway.
		/// </summary>
		private int tries;
		public ControlConnectionString()
		{
			InitializeComponent();

			// The stored options prefill the boxes; OnInit later swaps any value shorter than five
			// characters for a default.
			TextBoxString.Text = Global.GetInstallOption("CONNECTIONSTRING");
			TextBoxStringReports.Text = Global.GetInstallOption("CONNECTIONSTRINGREPORTS");
		}

		public bool Skip()
		{
			// The page is shown only for a custom database when an account server or slave account
			// server is being installed.
			if (!Global.CustomDb) return true;     // no need if using LocalDB
			if (Global.GetInstallOption("INSTALLACCOUNTSERVER")=="1" ||
				Global.GetInstallOption("INSTALLSLAVEACCOUNTSERVER")=="1") return false;
			return true;
		}

		public bool OnNext()
		{
			UpgradeStatus status = Global.DetermineUpgrades();
			// Recovery runs, upgrades from a related product and repeat installs accept the page
			// without validating or storing the text boxes.
			if (ConfigurationWizard.Global.AsRecovery || status.UpgradeFromRelated || status.InstallSameAgain)
				return true;      // do not create any database

			if (ValidateStrings(TextBoxString.Text, TextBoxStringReports.Text))
			{
				Global.SetInstallOption("CONNECTIONSTRING", TextBoxString.Text);
				Global.SetInstallOption("CONNECTIONSTRINGREPORTS", TextBoxStringReports.Text);
				return true;
			}

			Global.LogOrShowMessage("One or both of the databases do not exist and could not be created", 
				"Error", 
				MessageBoxButton.OK, 
				MessageBoxImage.Exclamation, 
				MessageBoxResult.OK, 
				null);

			// After five rejected attempts the page returns true without calling SetInstallOption,
			// so the stored options keep their earlier values.
			if (++tries >= 5) return true;    // user was not able to select a valid connection, giving up

			return false;
		}

		/// <summary>
		/// Validates the connection strings given, making sure both databases exist
		/// and creating them if necessary.
		/// </summary>
		static bool ValidateStrings(string connectionString, string reportsConnectionString)
		{
			try
			{
				// Each string gets its own master connection because the two databases may sit on
				// different servers; a failure on the main database returns before the reports
				// database is checked.
				using (SqlConnection master = new SqlConnection(GetMasterString(connectionString)))
				{
					master.Open();
					if (!EnsureDatabaseExists(master, connectionString))
						return false;
				}

				using (SqlConnection master = new SqlConnection(GetMasterString(reportsConnectionString)))
				{
					master.Open();
					if (!EnsureDatabaseExists(master, reportsConnectionString))
						return false;
				}

				return true;
			}
			catch (Exception ex)
			{
			    Console.WriteLine(ex);
				// Lands here for failures in GetMasterString, Open, or GetDbName, which
				// EnsureDatabaseExists calls outside its own try; each is shown and turned into
				// false.
				Global.LogOrShowMessage("Failed to connect to the master database. Reason: " + ex.Message, 
					"Error", 
					MessageBoxButton.OK, 
					MessageBoxImage.Error,
					MessageBoxResult.OK, 
					ex);
				return false;
			}
		}

		/// <summary>
		/// Creates a new connection string to the master database based on an existing one.
		/// The name of the actual database is removed.
		/// </summary>
		static string GetMasterString(string connectionString)
		{
			try
			{
				// Remove "Provider" string
				string[] pieces = connectionString.Split(';');
				// Drops every ';' segment containing "provider" in any case, since the .udl dialog
				// adds that OLE DB keyword; "Provider=SQLOLEDB.1;Data Source=srv;Initial
				// Catalog=db" becomes "Data Source=srv;Initial Catalog=db;".
				connectionString = pieces.Where(line => !line.ToLower().Contains("provider")).Aggregate("", (current, line) => current + line + ";");

				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
				// Only server, user, password and integrated-security flag are copied, and the
				// catalog is forced to master so the connection opens even before the target
				// database exists.
				SqlConnectionStringBuilder masterBuilder = new SqlConnectionStringBuilder();
				masterBuilder.InitialCatalog = "master";
				masterBuilder.DataSource = builder.DataSource;
                masterBuilder.UserID = builder.UserID;
                masterBuilder.Password = builder.Password;
                masterBuilder.IntegratedSecurity = builder.IntegratedSecurity;
                return masterBuilder.ToString();
			}
			catch (Exception)
			{
				throw new ApplicationException("Could not derive a connection string for the master database on the specified SQL server instance.");
			}
		}


		/// <summary>
		/// Makes sure the SYSTEM account has the required sysadmin access
		/// </summary>
		static void EnsureLocalSystemAccess(string conStr)
		{
		    try
		    {
		        using (SqlConnection master = new SqlConnection(GetMasterString(conStr)))
		        {
		            master.Open();
		            
		            Global.logger.Info("Assign sysadmin role to  [NT AUTHORITY\\SYSTEM]");
		            // Failure here, for example when the login may not alter server roles, is only
		            // logged as a warning and the install continues.
		            SqlCommand cmd = new SqlCommand("ALTER SERVER ROLE [sysadmin] ADD MEMBER [NT AUTHORITY\\SYSTEM]", master);
		            cmd.ExecuteScalar();
		        }
		    }
		    catch (Exception ex)
		    {
		        Global.logger.Warn(ex.Message);
		    }
		}

		/// <summary>
		/// Makes sure the database name mentioned in the connection string exists,
		/// creating it if necessary
		/// </summary>
		static bool EnsureDatabaseExists(SqlConnection conn, string connectionString)
		{
			// GetDbName throws when the string has no Initial Catalog; this happens before the
			// try, so the caller's catch reports it.
			SqlCommand cmd = new SqlCommand(GetExistsCommandText(GetDbName(connectionString)), conn);
			try
			{
				// The existence query returns 1 or 0. If creation fails, the error is shown and
				// control falls through to the re-check below, which then yields false.
				if (!Convert.ToBoolean(cmd.ExecuteScalar()))
				{
					SqlCommand createCmd = new SqlCommand(GetCreateCommandText(GetDbName(connectionString)), conn);
					try
					{
						createCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						Global.LogOrShowMessage("Failed to create the database. Reason: " + ex.Message, 
							"Error", 
							MessageBoxButton.OK, 
							MessageBoxImage.Error,
							MessageBoxResult.OK, 
							ex);
					}
				}
				// Re-running the existence query confirms the database is really there instead of
				// trusting the create statement.
				return Convert.ToBoolean(cmd.ExecuteScalar());
			}
			catch (Exception ex)
			{
				Global.LogOrShowMessage("Exception caught: " + ex.Message, 
					"Exception", 
					MessageBoxButton.OK, 
					MessageBoxImage.Error,
					MessageBoxResult.OK, 
					ex);
			}

			return false;
		}	// EnsureDatabaseExists



		/// <summary>
		/// Returns a SQL statement that will check if a given database name exists.
		/// </summary>
		static string GetExistsCommandText(string dbName)
		{
			// Quotes are doubled for the string literal, so a name like Sales'DB is matched as
			// 'Sales''DB'.
			return "if exists(select * from master..sysdatabases where name = '" + dbName.Replace("'", "''") + "') select 1 else select 0";
		}

		/// <summary>
		/// Returns a SQL statement that will create a database
		/// </summary>
		static string GetCreateCommandText(string dbName)
		{
			// Closing brackets are doubled inside the bracketed name, so My]Db becomes [My]]Db].
			// The not-exists guard makes repeating the statement harmless.
			return "if not exists(select * from master..sysdatabases where name = '" + dbName.Replace("'", "''") + "') create database [" + dbName.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Returns the Initial Catalog expression in a connection string
		/// </summary>
		static string GetDbName(string connectionString)
		{
			try
			{
				string[] pieces = connectionString.Split(';');
				// Same Provider stripping as GetMasterString, so strings edited in the .udl dialog
				// parse here too.
				connectionString = pieces.Where(line => !line.ToLower().Contains("provider")).Aggregate("", (current, line) => current + line + ";");

				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
				if (!String.IsNullOrEmpty(builder.InitialCatalog))
					return builder.InitialCatalog;
				// An empty catalog and an unparsable string both end in the same
				// ApplicationException through the catch below.
				throw new Exception();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				throw new ApplicationException("Could not derive the database name from the specified connection string.");
			}
		}

		public void OnInit(bool forwardDirection)
		{
			// A value shorter than five characters counts as unset.
			if (TextBoxString.Text.Length < 5)
				TextBoxString.Text = GetDefaultString();

			if (TextBoxStringReports.Text.Length < 5)
				TextBoxStringReports.Text = GetDefaultString2();
		}

		static string GetDefaultString()
		{
			// Missing Global name and data source are filled in as a side effect, so later readers
			// of these fields see the same defaults.
			if (String.IsNullOrEmpty(Global.DatabaseName))
				Global.DatabaseName = "StoragePlatform";

			if (String.IsNullOrEmpty(Global.DatabaseDataSource))
				Global.DatabaseDataSource = "(local)\\SQLEXPRESS";

			return Global.DefaultConnectionString(Global.DatabaseName, Global.DatabaseDataSource);
		}

		/// <summary>
		/// Same as GetDefaultString, but for the reports database fields.
		/// </summary>
		static string GetDefaultString2()
		{
			if (String.IsNullOrEmpty(Global.DatabaseNameReports))
				Global.DatabaseNameReports = "StoragePlatformReports";

			if (String.IsNullOrEmpty(Global.DatabaseDataSourceReports))
				Global.DatabaseDataSourceReports = "(local)\\SQLEXPRESS";

			return Global.DefaultConnectionString(Global.DatabaseNameReports, Global.DatabaseDataSourceReports);
		}

		/// <summary>
		/// Pops up the dialog box allowing the user to configure the connection string
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// The file is deleted first because OpenWrite does not truncate, so old bytes could
			// otherwise follow the new text.
			string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\SPInstall.udl";
			File.Delete(path);

			FileStream fs = File.OpenWrite(path);
			// \xFEFF encoded with Encoding.Unicode writes a UTF-16 little-endian byte order mark,
			// followed by the data link header and comment line.
			string text = "\xFEFF" + "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n";

			string keyString = TextBoxString.Text;

			if (TextBoxString.Text.Length < 5)
			{
				keyString = GetDefaultString();
			}
			else
			{
				// Add the Provider keyword (OLEDB) to the connection string if it's not already there
				if (!keyString.ToLower().Contains("provider"))
				{
					// The data link dialog needs a provider, so SQLOLEDB.1 is prepended here;
					// GetMasterString and GetDbName strip it again.
					keyString = "Provider=SQLOLEDB.1;" + keyString;
				}
			}

			text += keyString;

			byte[] bytes = Encoding.Unicode.GetBytes(text);

			fs.Write(bytes, 0, bytes.Length);
			fs.Close();
			fs.Dispose();

			// OpenDSLFile in oledb32.dll shows the Data Link Properties dialog for the file;
			// WaitForExit blocks until the dialog closes.
			Process proc = Process.Start("rundll32.exe", "\"" + Environment.GetEnvironmentVariable("CommonProgramFiles") + "\\System\\OLE DB\\oledb32.dll\",OpenDSLFile " + path);
			proc.WaitForExit();

			// After a nonzero exit, the dialog is retried once with the default string in place of
			// the entered one. A second nonzero exit leaves the text box unchanged.
			if (proc.ExitCode != 0)
			{
				File.Delete(path);

				fs = File.OpenWrite(path);
				text = "\xFEFF" + "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n";
				text += GetDefaultString();
				bytes = Encoding.Unicode.GetBytes(text);

				fs.Write(bytes, 0, bytes.Length);
				fs.Close();
				fs.Dispose();

				proc = Process.Start("rundll32.exe", "\"" + Environment.GetEnvironmentVariable("CommonProgramFiles") + "\\System\\OLE DB\\oledb32.dll\",OpenDSLFile " + path);
				proc.WaitForExit();
			}


			if (proc.ExitCode != 0)
			{
				// User pressed cancel
				return;
			}

			string[] lines = File.ReadAllLines(path);

			if (lines.Length == 0)
				return;

			// The init string is the last line of the saved file, so it becomes the new value,
			// Provider keyword included.
			TextBoxString.Text = lines[lines.Length - 1];
		}


		/// <summary>
		/// Pops up the dialog box allowing the user to configure the connection string
		/// </summary>
		private void Button2_Click(object sender, RoutedEventArgs e)
		{
			// Same flow as Button_Click, but with its own file, the reports text box and
			// GetDefaultString2.
			string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\SPInstallReports.udl";
			File.Delete(path);

			FileStream fs = File.OpenWrite(path);
			string text = "\xFEFF" + "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n";

			string keyString = TextBoxStringReports.Text;

			if (TextBoxStringReports.Text.Length < 5)
			{
				keyString = GetDefaultString2();
			}
			else
			{
				// Add the Provider keyword (OLEDB) to the connection string if it's not already there
				if (!keyString.ToLower().Contains("provider"))
				{
					keyString = "Provider=SQLOLEDB.1;" + keyString;
				}
			}

			text += keyString;

			byte[] bytes = Encoding.Unicode.GetBytes(text);

			fs.Write(bytes, 0, bytes.Length);
			fs.Close();
			fs.Dispose();

			Process proc = Process.Start("rundll32.exe", "\"" + Environment.GetEnvironmentVariable("CommonProgramFiles") + "\\System\\OLE DB\\oledb32.dll\",OpenDSLFile " + path);
			proc.WaitForExit();

			if (proc.ExitCode != 0)
			{
				File.Delete(path);

				fs = File.OpenWrite(path);
				text = "\xFEFF" + "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n";
				text += GetDefaultString2();
				bytes = Encoding.Unicode.GetBytes(text);

				fs.Write(bytes, 0, bytes.Length);
				fs.Close();
				fs.Dispose();

				proc = Process.Start("rundll32.exe", "\"" + Environment.GetEnvironmentVariable("CommonProgramFiles") + "\\System\\OLE DB\\oledb32.dll\",OpenDSLFile " + path);
				proc.WaitForExit();
			}

			if (proc.ExitCode != 0)
			{
				// User pressed cancel
				return;
			}

			string[] lines = File.ReadAllLines(path);

			if (lines.Length == 0)
				return;

			TextBoxStringReports.Text = lines[lines.Length - 1];
		}

		/// <summary>
		/// Validate all connection-string details
		/// </summary>
		public void DoSilentActions()
		{
			// Command-line values are copied into install options first, so the validation below
			// reads them.
			Global.TransferCommandLineParamToInstallOptions("CONNECTIONSTRING");
			Global.TransferCommandLineParamToInstallOptions("CONNECTIONSTRINGREPORTS");
			ValidateAndCreate();
		}

		/// <summary>
		/// Validate all connection-string details
		/// </summary>
		public static void ValidateAndCreate()
		{
			Global.logger.Info("Validating SQL connection strings");

			string connectionString = Global.GetInstallOption("CONNECTIONSTRING");
			string reportsConnectionString = Global.GetInstallOption("CONNECTIONSTRINGREPORTS");

			// A missing or too short stored string is discarded and the default used instead.
			if (connectionString == null || connectionString.Length < 5)
				connectionString = GetDefaultString();

			if (reportsConnectionString == null || reportsConnectionString.Length < 5)
				reportsConnectionString = GetDefaultString2();

			// Unlike OnNext there is no retry limit here: a failed validation throws and ends the
			// silent path.
			if (ValidateStrings(connectionString, reportsConnectionString))
			{
				Global.SetInstallOption("CONNECTIONSTRING", connectionString);
				Global.SetInstallOption("CONNECTIONSTRINGREPORTS", reportsConnectionString);

				string masterString = GetMasterString(connectionString);
				// only run for a local SQL server
				if (masterString.Contains("(local)") || masterString.Contains("localhost"))
				{
					EnsureLocalSystemAccess(masterString);
				}
				return;
			}

			// Reached only after ValidateStrings returned false, and it has already shown or
			// logged the specific cause.
			throw new ApplicationException("One or both of the databases do not exists and could not be created.");
		}

	}
	#endregion
}
