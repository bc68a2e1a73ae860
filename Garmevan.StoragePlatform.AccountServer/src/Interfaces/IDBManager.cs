namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>
    /// The account server's databases: the backup server database that the entities use and the report server
    /// database.
    /// </summary>
    public interface IDBManager
    {
        /// <summary>Points the StoragePlatformEntities connection string at the backup server database.</summary>
        void SetEntitiesConnectionString();

        /// <summary>Creates the databases, and the schema of the backup server database, when they are missing (MariaDB/MySQL;
        /// on SQL Server the setup creates them).</summary>
        void EnsureDatabasesExist();

        /// <summary>Throws when the backup server database cannot be reached.</summary>
        void HealthCheck();

        /// <summary>Opens a pooled connection and runs a query; returns the milliseconds it took.</summary>
        int TestConnectionPool();
    }
}
