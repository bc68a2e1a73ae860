using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Objects;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// CustomDbConfiguration is applied to every context of this type; it must live in the same
    /// assembly or be found by Entity Framework, or context creation fails.
    /// </summary>
    [DbConfigurationType(typeof(CustomDbConfiguration))]
    public class StoragePlatformEntities : DbContext
    {
        /// <summary>
        /// Creates a new instance of the <see cref="StoragePlatformEntities"/>class.
        /// </summary>
        public StoragePlatformEntities()
            : base(CreateObjectContext("name=StoragePlatformEntities"), true)
        {
            // Trace-level logging of context creation, used to follow how many contexts are made
            // and when; it writes only when NLog is set to trace for this class.
            logger.Trace("Class lifetime - creating StoragePlatformEntities (1)");
        }

        /// <summary>
        /// Creates a new instance of the <see cref="StoragePlatformEntities"/>class using the given connection string.
        /// </summary>
        /// <param name="connectionString">String</param>
        public StoragePlatformEntities(string connectionString)
            : base(CreateObjectContext(connectionString), true)
        {
            // Same lifetime trace as the default constructor, marked (2) so the log shows which
            // constructor made the context.
            logger.Trace("Class lifetime - creating StoragePlatformEntities (2)");

        }

        /// <summary>
        /// The object context that adapts the given SQL's parameters on MariaDB/MySQL (<see cref="MySqlObjectContext"/>).
        /// Its connection reads the provider from the configuration, which is loaded for this type first.
        /// </summary>
        private static ObjectContext CreateObjectContext(string nameOrConnectionString)
        {
            DbConfiguration.LoadConfiguration(typeof(StoragePlatformEntities));
            return new MySqlObjectContext(nameOrConnectionString);
        }

        /// <summary>
        /// The model comes from an existing database mapping, not from code, so Entity Framework
        /// must never build it from these classes.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here stops Entity Framework from building a model by convention; if the
            // connection string names no model mapping, creating the first query fails with this
            // exception instead of running against a guessed schema.
            throw new UnintentionalCodeFirstException();
        }


        /// <summary>
        /// Gets or sets the backup account DbSete
        /// </summary>
        public virtual DbSet<BackupAccounts> BackupAccount { get; set; }

        /// <summary>
        /// Gets or sets the backup group DbSete
        /// </summary>
        public virtual DbSet<BackupGroups> BackupGroup { get; set; }

        /// <summary>
        /// Gets or sets the backup server DbSet
        /// </summary>
        public virtual DbSet<BackupServers> BackupServer { get; set; }

        /// <summary>
        /// Gets or sets the storage pool DbSet
        /// </summary>
        public virtual DbSet<StoragePools> StoragePool { get; set; }

        /// <summary>
        /// Gets or sets the region DbSet
        /// </summary>
        public virtual DbSet<Regions> Region { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupPaths DbSet
        /// </summary>
        public virtual DbSet<BackupGroupPaths> BackupGroupPath { get; set; }


        /// <summary>
        /// Gets or sets the View used to query with group features in one table
        /// </summary>
        public virtual DbSet<PluginGroupAllocations> PluginGroupAllocation { get; set; }

        /// <summary>
        /// Gets or sets the AccessUsers DbSet
        /// </summary>
        public virtual DbSet<AccessUsers> AccessUser { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserStore DbSet
        /// </summary>
        public virtual DbSet<AccessUserStore> AccessUserStore { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserBrands DbSet
        /// </summary>
        public virtual DbSet<AccessUserBrands> AccessUserBrand { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserBackupGroups DbSet
        /// </summary>
        public virtual DbSet<AccessUserBackupGroups> AccessUserBackupGroups { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserBackupGroupIds DbSet
        /// </summary>
        public virtual DbSet<AccessUserBackupGroupIds> AccessUserBackupGroupIds { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserRoles DbSet
        /// </summary>
        public virtual DbSet<AccessUserRoles> AccessUserRoles { get; set; }

        /// <summary>
        /// Gets or sets the AccessRoles DbSet
        /// </summary>
        public virtual DbSet<AccessRoles> AccessRoles { get; set; }

        /// <summary>
        /// Gets or sets the View used for quickly getting information about groups in one table
        /// </summary>
        public virtual DbSet<BackupGroupView> BackupGroupInfo { get; set; }

        /// <summary>
        /// Gets or sets the View used for quickly getting information about accounts in one table
        /// </summary>
        public virtual DbSet<BackupAccountView> BackupAccountInfo { get; set; }

        /// <summary>
        /// Gets or sets the View used for quickly getting information about accounts and mirror counts in one table
        /// </summary>
        public virtual DbSet<BackupAccountViewM> BackupAccountInfoM { get; set; }

        /// <summary>
        /// Gets or sets the View used for quickly getting information about servers in one table
        /// </summary>
        public virtual DbSet<StorageServerView> BackupServerInfo { get; set; }

        /// <summary>
        /// Gets or sets the saved report DbSet
        /// </summary>
        public virtual DbSet<Reports> Report { get; set; }

        /// <summary>
        /// Gets or sets the report schedule DbSet
        /// </summary>
        public virtual DbSet<ReportSchedules> ReportSchedule { get; set; }

        /// <summary>
        /// Gets or sets the report template DbSet
        /// </summary>
        public virtual DbSet<ReportTemplates> ReportTemplate { get; set; }

        /// <summary>
        /// Gets or sets the backup trace DbSet
        /// </summary>
        public virtual DbSet<Backups> BackupTrace { get; set; }

        /// <summary>
        /// Gets or sets the restore trace DbSet
        /// </summary>
        public virtual DbSet<Restores> RestoreTrace { get; set; }

        /// <summary>
        /// Gets or sets the BackupAccountFields DbSet for auditing
        /// </summary>
        public virtual DbSet<BackupAccountFields> BackupAccountField { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupFields DbSet for auditing
        /// </summary>
        public virtual DbSet<BackupGroupFields> BackupGroupField { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupCompanies DbSet for grouping groups
        /// </summary>
        public virtual DbSet<BackupGroupCompanies> BackupGroupCompany { get; set; }

        /// <summary>
        /// Gets or sets the BackupAccountsMalware DbSet
        /// </summary>
        public virtual DbSet<BackupAccountsMalware> BackupAccountsMalware { get; set; }

        /// <summary>
        /// Gets or sets the BackupAccountsMalwareFiles DbSet
        /// </summary>
        public virtual DbSet<BackupAccountsMalwareFiles> BackupAccountsMalwareFiles { get; set; }

        /// <summary>
        /// Gets or sets the BackupAccountPlugins DbSet
        /// </summary>
        public virtual DbSet<BackupAccountPlugins> BackupAccountPlugin { get; set; }

        /// <summary>
        /// Gets or sets the Analysis DbSet
        /// </summary>
        public virtual DbSet<Analysis> BackupAnalysis { get; set; }

        /// <summary>
        /// Gets or sets the AnalysisInfos DbSet
        /// </summary>
        public virtual DbSet<AnalysisInfos> BackupAnalysisInfo { get; set; }

        /// <summary>
        /// Gets or sets the AnalysisFeatures DbSet
        /// </summary>
        public virtual DbSet<AnalysisFeatures> BackupAnalysisPlugin { get; set; }

        /// <summary>
        /// Gets or sets the BackupAccountAudits DbSet
        /// </summary>
        public virtual DbSet<AuditBackupAccounts> AuditBackupAccount { get; set; }

        /// <summary>
        /// Gets or sets the AccessUserAudits DbSet
        /// </summary>
        public virtual DbSet<AuditAccessUsers> AuditAccessUser { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupAudits DbSet
        /// </summary>
        public virtual DbSet<AuditBackupGroups> AuditBackupGroup { get; set; }

        /// <summary>
        /// Gets or sets the TenantAudits DbSet
        /// </summary>
        public virtual DbSet<AuditTenants> AuditTenants { get; set; }

        /// <summary>
        /// Gets or sets the Features DbSet
        /// </summary>
        public virtual DbSet<Features> Plugin { get; set; }

        /// <summary>
        /// Gets or sets the Server Type DbSet
        /// </summary>
        public virtual DbSet<ServerTypes> ServerType { get; set; }

        /// <summary>
        /// Gets or sets the TracePerformance DbSet
        /// </summary>
        public virtual DbSet<TracePerformance> TracePerformance { get; set; }

        /// <summary>
        /// Gets or sets the Rollups DbSet
        /// </summary>
        public virtual DbSet<Rollups> Rollups { get; set; }

        /// <summary>
        /// Gets or sets the AccountMirrors DbSet
        /// </summary>
        public virtual DbSet<BackupAccountMirrors> AccountMirrors { get; set; }

        /// <summary>
        /// Gets or sets the ServerMirrors DbSet
        /// </summary>
        public virtual DbSet<StorageServerMirrors> ServerMirrors { get; set; }

        /// <summary>
        /// Gets or sets the ServerTrace DbSet
        /// </summary>
        public virtual DbSet<StorageServerTrace> ServerTrace { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupPlugins DbSet
        /// </summary>
        public virtual DbSet<BackupGroupPlugins> BackupGroupPlugin { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupStoragePools DbSet
        /// </summary>
        public virtual DbSet<BackupGroupStoragePools> BackupGroupStoragePools { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroups ByAdminUser DbSet
        /// </summary>
        public virtual DbSet<BackupGroupByAdminUser> BackupGroupByAdminUser { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupLimits DbSet
        /// </summary>
        public virtual DbSet<BackupGroupLimits> BackupGroupLimits { get; set; }

        /// <summary>
        /// Gets or sets the BackupGroupSizes2 DbSet
        /// </summary>
        public virtual DbSet<BackupGroupSizes2> BackupGroupSize2 { get; set; }

        /// <summary>
        /// Gets or sets the Tenant DbSet
        /// </summary>
        public virtual DbSet<Tenants> Tenants { get; set; }

        /// <summary>
        /// Gets or sets the Rentention Policies DbSet
        /// </summary>
        public virtual DbSet<RetentionPolicies> RetentionPolicies { get; set; }

        /// <summary>
        /// Calls the database function GetGroupFreeSpaceGB
        /// </summary>
        /// <param name="groupId">Nullable Double </param>
        /// <returns>The free space of the group in GB</returns>
        public virtual ObjectResult<Nullable<double>> GetGroupFreeSpaceGB(Nullable<double> groupId)
        {
            // A null groupId still needs a typed parameter, so the function receives a database
            // null of type double rather than the call failing to bind.
            var groupIdParameter = groupId.HasValue ?
                                         new ObjectParameter("GroupId", groupId) :
                                         new ObjectParameter("GroupId", typeof(double));
            
            // Runs the stored function at once and returns a one-pass result; enumerating it a
            // second time throws, so callers copy the value out.
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<Nullable<double>>("GetGroupFreeSpaceGB", groupIdParameter);
        }


        /// <summary>
        /// This method returns IQueryable so that further expressions may be chained before executing the query.
        /// </summary>
        /// <param name="groupId">Nullable Int32 </param>
        public virtual IQueryable<StoragePools> GetStoragePoolsForGroupFunc(Nullable<int> groupId)
        {
            // As for free space, a null groupId becomes a typed null int parameter so the query
            // can still be built.
            var groupIdParameter = groupId.HasValue ?
                    new ObjectParameter("groupId", groupId) :
                    new ObjectParameter("groupId", typeof(int));

            // Builds an Entity SQL query that calls the table function; nothing runs until the
            // result is enumerated, so filters added by the caller are sent to the database in the
            // same query.
            return ((IObjectContextAdapter)this).ObjectContext.CreateQuery<StoragePools>("GetStoragePoolsForGroupFunc(@groupId)", groupIdParameter);
        }


        /// <summary>
        /// This method returns the child groups of a group
        /// </summary>
        /// <param name="groupId">Int32 </param>
        /// <returns></returns>
        public virtual IQueryable<GetChildGroupsFunc_Result> GetChildGroupsFunc(int groupId)
        {
            // groupId is a plain int, so this parameter is never null, unlike the other two
            // functions.
            var groupIdParameter = new ObjectParameter("groupId", groupId);
            // Deferred like the storage pool query; the parameter name must match @groupId in the
            // query text exactly.
            return ((IObjectContextAdapter)this).ObjectContext.CreateQuery<GetChildGroupsFunc_Result>("GetChildGroupsFunc(@groupId)", groupIdParameter);
        }


        /// <summary>NLog object.</summary>
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
