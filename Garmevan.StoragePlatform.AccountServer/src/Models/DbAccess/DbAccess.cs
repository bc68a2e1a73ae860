/*
 * Gives one entry point to the account server's database. Every repository is built over the same
 * entities context, so any SaveChangesAsync writes the pending changes of all of them together.
 * BeginTransaction opens a transaction on the connection of that context, so the saves made until
 * Commit or Rollback share it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The account server's database through one <see cref="StoragePlatformEntities"/> context.</summary>
    public class DbAccess : IDbAccess
    {
        /// <summary>
        /// Kept for the transaction and save calls; the repositories hold the same instance.
        /// </summary>
        private readonly StoragePlatformEntities context;

        /// <summary>Creates the repositories over the context.</summary>
        public DbAccess(StoragePlatformEntities context)
        {
            this.context = context;
            // Each repository receives this one context, so tracked entities are shared between
            // them.
            BackupAccount = new BackupAccountRepository(context);
            BackupGroup = new BackupGroupRepository(context);
            BackupServer = new BackupServerRepository(context);
            StoragePool = new StoragePoolRepository(context);
            Region = new RegionRepository(context);
            AccessUser = new AccessUserRepository(context);
            AccessUserRole = new AccessUserRoleRepository(context);
            AccessUserStore = new AccessUserStoreRepository(context);
            Tenants = new TenantRepository(context);
            RetentionPolicy = new RetentionPolicyRepository(context);
            // The audit tables need no extra queries and use the plain generic repository.
            AuditTenants = new DbRepository<AuditTenants>(context);
            AuditAccessUser = new DbRepository<AuditAccessUsers>(context);
            AuditBackupGroup = new DbRepository<AuditBackupGroups>(context);
        }

        /// <inheritdoc />
        public IBackupAccountRepository BackupAccount { get; }

        /// <inheritdoc />
        public IBackupGroupRepository BackupGroup { get; }

        /// <inheritdoc />
        public IBackupServerRepository BackupServer { get; }

        /// <inheritdoc />
        public IStoragePoolRepository StoragePool { get; }

        /// <inheritdoc />
        public IRegionRepository Region { get; }

        /// <inheritdoc />
        public IAccessUserRepository AccessUser { get; }

        /// <inheritdoc />
        public IAccessUserRoleRepository AccessUserRole { get; }

        /// <inheritdoc />
        public IAccessUserStoreRepository AccessUserStore { get; }

        /// <inheritdoc />
        public ITenantRepository Tenants { get; }

        /// <inheritdoc />
        public IRetentionPolicyRepository RetentionPolicy { get; }

        /// <inheritdoc />
        public IDbRepository<AuditTenants> AuditTenants { get; }

        /// <inheritdoc />
        public IDbRepository<AuditAccessUsers> AuditAccessUser { get; }

        /// <inheritdoc />
        public IDbRepository<AuditBackupGroups> AuditBackupGroup { get; }

        /// <inheritdoc />
        public ICustomDbContextTransaction BeginTransaction()
        {
            // The caller owns the returned wrapper and should dispose it; disposing it before
            // Commit rolls the transaction back.
            return new CustomDbContextTransaction(context.Database.BeginTransaction());
        }

        /// <inheritdoc />
        public Task<int> SaveChangesAsync()
        {
            // Returns the number of state entries written, counted across all repositories.
            return context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            // Same as above, but the token can cancel the write.
            return context.SaveChangesAsync(cancellationToken);
        }
    }
}
