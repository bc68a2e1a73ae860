using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

using Garmevan.StoragePlatform.AccountServer.Interfaces;

using Microsoft.Data.SqlClient;

using MySql.Data.MySqlClient;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account server's two databases, named by the connection strings "BackupServer" (the entities' database)
    /// and "ReportServer" of the configuration. The code is written for SQL Server; a connection string with the
    /// provider name <see cref="MySqlProviderName"/> runs the databases on MariaDB/MySQL (<see cref="IsMySql"/>),
    /// whose schema and model ship in this assembly (Models/Schema.MySql.sql, Model.csdl/.ssdl/.msl).
    /// </summary>
    public class DBManager : IDBManager
    {
        /// <summary>Provider name of the MySQL driver (ADO.NET and Entity Framework).</summary>
        public const string MySqlProviderName = "MySql.Data.MySqlClient";

        /// <summary>Name of the connection string that StoragePlatformEntities is created with.</summary>
        public const string EntitiesConnectionStringName = "StoragePlatformEntities";

        private const string BackupServerKey = "BackupServer";
        private const string ReportServerKey = "ReportServer";
        private const string EntitiesMetadata = "res://*/Model.csdl|res://*/Model.ssdl|res://*/Model.msl";
        private const string MySqlSchemaResource = "Schema.MySql.sql";

        /// <summary>
        /// Table of the migrations a database has been brought to (Models/Schema.MySql.sql writes it). Migration ids
        /// begin with their time stamp, so they sort in the order they were made.
        /// </summary>
        public const string MigrationHistoryTable = "__MigrationHistory";

        /// <summary>The last migration of the schema that this Storage Platform ships.</summary>
        public const string LatestMigrationId = "000000000000001_InitialCreate";

        static DBManager()
        {
            // The MySQL driver reads code pages that .NET only has through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>True when the backup server database runs on MariaDB/MySQL.</summary>
        public static bool IsMySql
        {
            get { return string.Equals(GetSettings(BackupServerKey)?.ProviderName, MySqlProviderName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Connection string of the backup server database.</summary>
        public static string ConnectionString
        {
            get { return GetSettings(BackupServerKey)?.ConnectionString; }
        }

        /// <summary>Connection string of the report server database.</summary>
        public static string RSConnectionString
        {
            get { return GetSettings(ReportServerKey)?.ConnectionString; }
        }

        /// <inheritdoc />
        public void SetEntitiesConnectionString()
        {
            var builder = new EntityConnectionStringBuilder
            {
                Metadata = EntitiesMetadata,
                Provider = IsMySql ? MySqlProviderName : "System.Data.SqlClient",
                ProviderConnectionString = RequireConnectionString(BackupServerKey)
            };

            var connectionStrings = ConfigurationManager.ConnectionStrings;
            // The configuration is shared by the process: one change at a time, and none when it holds the string
            // already (a change removes it for a moment, and readers do not lock).
            lock (connectionStrings)
            {
                if (connectionStrings[EntitiesConnectionStringName]?.ConnectionString == builder.ConnectionString)
                {
                    return;
                }

                SetReadOnly(connectionStrings, false);
                try
                {
                    connectionStrings.Remove(EntitiesConnectionStringName);
                    connectionStrings.Add(new ConnectionStringSettings(EntitiesConnectionStringName, builder.ConnectionString, "System.Data.EntityClient"));
                }
                finally
                {
                    SetReadOnly(connectionStrings, true);
                }
            }
            logger.Debug("Entities connection string set for database '{0}'", GetDatabaseName(builder.ProviderConnectionString));
        }

        /// <inheritdoc />
        public void EnsureDatabasesExist()
        {
            if (!IsMySql)
            {
                // On SQL Server the setup creates the databases; the schema shipped here is MariaDB/MySQL's.
                logger.Info("Databases on SQL Server are created by the setup");
                return;
            }

            if (EnsureMySqlDatabase(RequireConnectionString(BackupServerKey)))
            {
                RunMySqlScript(RequireConnectionString(BackupServerKey), ReadResource(MySqlSchemaResource));
            }

            var reports = GetSettings(ReportServerKey)?.ConnectionString;
            if (!string.IsNullOrEmpty(reports))
            {
                EnsureMySqlDatabase(reports);
            }
        }

        /// <inheritdoc />
        public void HealthCheck()
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1";
                command.ExecuteScalar();
            }
        }

        /// <inheritdoc />
        public int TestConnectionPool()
        {
            var watch = Stopwatch.StartNew();
            HealthCheck();
            return (int)watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// True when the database that the connection string names has been brought to a migration later than
        /// <see cref="LatestMigrationId"/>, that is by a newer Storage Platform. A database without the migration
        /// table is not newer. The connection string is a SQL Server one unless the configuration runs the databases
        /// on MariaDB/MySQL (<see cref="IsMySql"/>).
        /// </summary>
        public static bool IsDatabaseNewerThanSP(string connectionString)
        {
            using (DbConnection connection = IsMySql ? new MySqlConnection(connectionString) : new SqlConnection(connectionString))
            {
                connection.Open();
                using (var exists = connection.CreateCommand())
                {
                    exists.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table"
                        + (IsMySql ? " AND TABLE_SCHEMA = DATABASE()" : string.Empty);
                    var table = exists.CreateParameter();
                    table.ParameterName = "@table";
                    table.Value = MigrationHistoryTable;
                    exists.Parameters.Add(table);
                    if (Convert.ToInt32(exists.ExecuteScalar()) == 0)
                    {
                        return false;
                    }
                }

                using (var latest = connection.CreateCommand())
                {
                    latest.CommandText = IsMySql ? "SELECT MAX(MigrationId) FROM `" + MigrationHistoryTable + "`" : "SELECT MAX(MigrationId) FROM [" + MigrationHistoryTable + "]";
                    var migrationId = latest.ExecuteScalar() as string;
                    logger.Info("Database migration '{0}', Storage Platform migration '{1}'", migrationId, LatestMigrationId);
                    return migrationId != null && string.CompareOrdinal(migrationId, LatestMigrationId) > 0;
                }
            }
        }

        /// <summary>
        /// Creates the database the connection string names when it is missing. Returns true when its schema is
        /// missing (a new database, or one without the BackupGroup table).
        /// </summary>
        private static bool EnsureMySqlDatabase(string connectionString)
        {
            var database = GetDatabaseName(connectionString);
            var server = new MySqlConnectionStringBuilder(connectionString) { Database = string.Empty };
            using (var connection = new MySqlConnection(server.ConnectionString))
            {
                connection.Open();
                using (var exists = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", connection))
                {
                    exists.Parameters.AddWithValue("@name", database);
                    if (Convert.ToInt32(exists.ExecuteScalar()) == 0)
                    {
                        // A database name cannot be a parameter: it is quoted, with its back ticks doubled.
                        using (var create = new MySqlCommand("CREATE DATABASE `" + database.Replace("`", "``") + "` CHARACTER SET utf8mb4", connection))
                        {
                            create.ExecuteNonQuery();
                        }
                        logger.Info("Database '{0}' created", database);
                        return true;
                    }
                }

                using (var table = new MySqlCommand("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = @name AND TABLE_NAME = 'BackupGroup'", connection))
                {
                    table.Parameters.AddWithValue("@name", database);
                    return Convert.ToInt32(table.ExecuteScalar()) == 0;
                }
            }
        }

        private static void RunMySqlScript(string connectionString, string script)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                var count = new MySqlScript(connection, script).Execute();
                logger.Info("Schema of database '{0}' created ({1} statements)", connection.Database, count);
            }
        }

        private static DbConnection OpenConnection()
        {
            var connectionString = RequireConnectionString(BackupServerKey);
            DbConnection connection = IsMySql ? new MySqlConnection(connectionString) : new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static string GetDatabaseName(string connectionString)
        {
            return IsMySql ? new MySqlConnectionStringBuilder(connectionString).Database : new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        private static ConnectionStringSettings GetSettings(string key)
        {
            return ConfigurationManager.ConnectionStrings[key];
        }

        private static string RequireConnectionString(string key)
        {
            var connectionString = GetSettings(key)?.ConnectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ConfigurationErrorsException("The connection string '" + key + "' is not configured");
            }
            return connectionString;
        }

        private static string ReadResource(string name)
        {
            using (var stream = typeof(DBManager).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The configuration's collections are read only once loaded; the entities' entry is set at run time.</summary>
        private static void SetReadOnly(ConfigurationElementCollection collection, bool readOnly)
        {
            typeof(ConfigurationElementCollection).GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(collection, readOnly);
            typeof(ConfigurationElement).GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(collection, readOnly);
        }

        /// <summary>NLog object.</summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
