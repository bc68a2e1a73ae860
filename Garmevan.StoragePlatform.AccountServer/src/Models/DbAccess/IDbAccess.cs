using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>
    /// The account server's database through the entities (<see cref="StoragePlatformEntities"/>): one repository
    /// per entity set that the API uses, and the context's transaction and save.
    /// </summary>
    public partial interface IDbAccess
    {
        /// <summary>Backup accounts.</summary>
        IBackupAccountRepository BackupAccount { get; }

        /// <summary>Backup groups and collections.</summary>
        IBackupGroupRepository BackupGroup { get; }

        /// <summary>Storage servers.</summary>
        IBackupServerRepository BackupServer { get; }

        /// <summary>Storage pools.</summary>
        IStoragePoolRepository StoragePool { get; }

        /// <summary>Regions.</summary>
        IRegionRepository Region { get; }

        /// <summary>Console users.</summary>
        IAccessUserRepository AccessUser { get; }

        /// <summary>Roles of the console users.</summary>
        IAccessUserRoleRepository AccessUserRole { get; }

        /// <summary>Key/value stores of the console users.</summary>
        IAccessUserStoreRepository AccessUserStore { get; }

        /// <summary>Tenants.</summary>
        ITenantRepository Tenants { get; }

        /// <summary>Retention policies.</summary>
        IRetentionPolicyRepository RetentionPolicy { get; }

        /// <summary>Audit rows of the tenants.</summary>
        IDbRepository<AuditTenants> AuditTenants { get; }

        /// <summary>Audit rows of the console users.</summary>
        IDbRepository<AuditAccessUsers> AuditAccessUser { get; }

        /// <summary>Audit rows of the backup groups.</summary>
        IDbRepository<AuditBackupGroups> AuditBackupGroup { get; }

        /// <summary>Begins a transaction on the database connection.</summary>
        ICustomDbContextTransaction BeginTransaction();

        /// <summary>Writes the added, changed and removed rows.</summary>
        Task<int> SaveChangesAsync();

        /// <summary>Writes the added, changed and removed rows.</summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken);
    }
}
