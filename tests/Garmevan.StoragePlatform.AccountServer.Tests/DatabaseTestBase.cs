using System;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using MySql.Data.MySqlClient;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The test database on MariaDB (App.config), created once per run as on a first start: by the database manager of
    /// the program's container (AddAccountServerServices).
    /// </summary>
    public abstract class DatabaseTestBase
    {
        private static readonly object Gate = new object();
        private static bool created;

        /// <summary>Drops the test database once, then lets the container's database manager create it as on a first start.</summary>
        protected static IDBManager FirstStart()
        {
            var services = new ServiceCollection();
            services.AddAccountServerServices();
            using (var container = services.BuildServiceProvider())
            using (var scope = container.CreateScope())
            {
                return FirstStart(scope.ServiceProvider.GetRequiredService<IDBManager>());
            }
        }

        /// <summary>After the first start, the program's container (AddAccountServerServices).</summary>
        protected static ServiceProvider Container()
        {
            FirstStart();
            var services = new ServiceCollection();
            services.AddAccountServerServices();
            return services.BuildServiceProvider();
        }

        private static IDBManager FirstStart(IDBManager manager)
        {
            lock (Gate)
            {
                if (!created)
                {
                    var server = new MySqlConnectionStringBuilder(DBManager.ConnectionString);
                    var database = server.Database;
                    server.Database = string.Empty;
                    using (var connection = new MySqlConnection(server.ConnectionString))
                    {
                        connection.Open();
                        var exists = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", connection);
                        exists.Parameters.AddWithValue("@name", database);
                        if (Convert.ToInt32(exists.ExecuteScalar()) > 0)
                        {
                            new MySqlCommand("DROP DATABASE `" + database + "`", connection).ExecuteNonQuery();
                        }
                    }
                    manager.EnsureDatabasesExist();
                    created = true;
                }

                // It writes the process's connection strings, which tests running side by side read.
                manager.SetEntitiesConnectionString();
            }
            return manager;
        }
    }
}
