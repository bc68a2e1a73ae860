/*
 * Helpers for uninstall and reset. They drop the SQL Server databases named by two configured
 * connection strings, and delete the per-instance settings folders of AccountServer and
 * StorageServer services along with installer leftovers in the shared parent folder. Database work
 * connects to master on the same server, checks that the target exists, then takes it offline and
 * drops it.
 */
using Garmevan.StoragePlatform.Common;

using Microsoft.Data.SqlClient;

using System;
using System.Configuration;
using System.IO;

namespace Garmevan.StoragePlatform.AccountServerService
{
    internal static class UninstallHelper
    {
        /// <summary>
        /// The BackupServer database is dropped before ReportServer; an exception from the first
        /// stops the second.
        /// </summary>
        public static void RemoveAsDatabases()
        {
            DropDatabase("BackupServer");
            DropDatabase("ReportServer");
        }

        public static void RemoveSettingsFolders()
        {
            // The root is the parent of the current settings folder, and each instance's folder is
            // the root combined with its service name.
            var rootFolder = Path.GetDirectoryName(Renvinex.Utilities.Settings.SettingsManager.SettingsFolder);

            // remove all the AccountServer instances
            var locator = new ServiceLocator("AccountServer.exe");
            // Each Locate call moves to the next installed instance and returns false when none
            // remain.
            while (locator.Locate())
            {
                var acctFolder = Renvinex.Utilities.Strings.Formatting.CombinePath(rootFolder, locator.ServiceName);
                Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(acctFolder);
            }

            // remove all the StorageServer instances
            locator = new ServiceLocator("StorageServer.exe");
            while (locator.Locate())
            {
                var acctFolder = Renvinex.Utilities.Strings.Formatting.CombinePath(rootFolder, locator.ServiceName);
                Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(acctFolder);
            }

            Renvinex.Utilities.Storage.DeleteFile(Renvinex.Utilities.Strings.Formatting.CombinePath(rootFolder, "configurelog.txt"));
            Renvinex.Utilities.Storage.DeleteFile(Renvinex.Utilities.Strings.Formatting.CombinePath(rootFolder, "msiargs.txt"));

            // remove the MSI log files
            var di = new DirectoryInfo(rootFolder);
            var files = di.GetFiles("MSI*.log");

            foreach (var file in files)
            {
                Renvinex.Utilities.Storage.DeleteFile(file.FullName);
            }

            // delete the directory IF it is empty
            try
            {
                // Without the recursive flag, Directory.Delete throws IOException when the folder
                // is not empty. That exception is swallowed, so the root stays if anything else
                // remains in it.
                Directory.Delete(rootFolder);
            }
            catch (IOException) { }
        }

        private static void DropDatabase(string dbKey)
        {
            var cyletecConnString = ConfigurationManager.ConnectionStrings[dbKey].ConnectionString;
            // When DBManager reports MySQL, nothing is dropped.
            if (!Garmevan.StoragePlatform.AccountServer.DBManager.IsMySql)
            {
                var dbName = GetDbName(cyletecConnString);
                // The connection goes to master because SQL Server cannot drop the database a
                // connection is currently using.
                using (var conn = new SqlConnection(GetMasterString(cyletecConnString)))
                {
                    conn.Open();
                    if (DatabaseExists(conn, dbName))
                    {
                        DropDatabase(conn, dbName);
                    }
                }
            }
        }

        private static void DropDatabase(SqlConnection conn, string dbName)
        {
            SqlCommand cmd = new SqlCommand(GetDropDbCommandText(dbName), conn);
            cmd.ExecuteNonQuery();
        }

        private static string GetDropDbCommandText(string dbName)
        {
            // Bracket-quotes the name and doubles any closing bracket, so a]b becomes [a]]b].
            var quotedName = "[" + dbName.Replace("]", "]]") + "]";
            // Taking the database offline with ROLLBACK IMMEDIATE disconnects other sessions. It
            // is brought back online before the drop because dropping an offline database leaves
            // its data files on disk.
            return "ALTER DATABASE " + quotedName + " SET OFFLINE WITH ROLLBACK IMMEDIATE; ALTER DATABASE " + quotedName + " SET ONLINE; DROP DATABASE " + quotedName;
        }

        private static bool DatabaseExists(SqlConnection conn, string dbName)
        {
            SqlCommand cmd = new SqlCommand(GetExistsCommandText(), conn);
            cmd.Parameters.AddWithValue("@name", dbName);
            try
            {
                // Any query failure counts as "not found", so no drop is attempted.
                return Convert.ToBoolean(cmd.ExecuteScalar());
            }
            catch (Exception) { }
            return false;
        }

        private static string GetExistsCommandText()
        {
            return "if exists(select * from master..sysdatabases where name = @name) select 1 else select 0";
        }

        private static string GetDbName(string connectionString)
        {
            try
            {
                var parts = connectionString.Split(';');
                connectionString = "";

                foreach (var part in parts)
                {
                    // Segments containing "provider" anywhere, case-insensitively, are removed,
                    // because SqlConnectionStringBuilder throws on keywords it does not support,
                    // such as an OLE DB Provider entry.
                    if (!part.ToLower().Contains("provider"))
                    {
                        connectionString = connectionString + part + ";";
                    }
                }

                SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(scsb.InitialCatalog))
                {
                    return scsb.InitialCatalog;
                }
                else
                {
                    // An empty Initial Catalog is thrown here so that it is wrapped in the same
                    // ApplicationException as a parse failure.
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(Properties.Resources.Could_not_derive_the_database_name_from_the_specified_connection_string, ex);
            }
        }

        private static string GetMasterString(string connectionString)
        {
            try
            {
                var parts = connectionString.Split(';');
                connectionString = "";

                foreach (var part in parts)
                {
                    if (!part.ToLower().Contains("provider"))
                    {
                        connectionString = connectionString + part + ";";
                    }
                }

                SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder(connectionString);
                SqlConnectionStringBuilder scsbMaster = new SqlConnectionStringBuilder();
                // The new string carries over only the server, user ID, password and
                // integrated-security setting, with the catalog switched to master. All other
                // options in the original string are left out.
                scsbMaster.InitialCatalog = "master";
                scsbMaster.DataSource = scsb.DataSource;
                scsbMaster.UserID = scsb.UserID;
                scsbMaster.Password = scsb.Password;
                scsbMaster.IntegratedSecurity = scsb.IntegratedSecurity;
                return scsbMaster.ToString();
            }
            catch (Exception)
            {
                // The original exception is not attached to this one.
                throw new ApplicationException(Properties.Resources.Could_not_derive_a_connection_string_for_the_master_database_on_the_specified_SQL_server_instance);
            }
        }
    }
}
