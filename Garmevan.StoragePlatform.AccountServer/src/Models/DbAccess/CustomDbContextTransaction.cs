using System.Data.Entity;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The transaction of the entities' database connection.</summary>
    public class CustomDbContextTransaction : ICustomDbContextTransaction
    {
        private readonly DbContextTransaction transaction;

        /// <summary>Wraps a transaction begun on the entities' database.</summary>
        public CustomDbContextTransaction(DbContextTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <inheritdoc />
        public void Commit()
        {
            transaction.Commit();
        }

        /// <inheritdoc />
        public void Rollback()
        {
            transaction.Rollback();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            transaction.Dispose();
        }
    }
}
