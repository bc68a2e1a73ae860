/*
 * Reads and creates backup groups over the shared entities context, and most lookups skip rows
 * marked Deleted. Creating a collection takes two steps. CreateCollectionNewFromParentAsync saves
 * a new collection with settings copied from its parent. CopyFeaturesAndLicencesFromParentAsync
 * then copies the parent's plugin allocations, and it needs the saved key to find the group. Audit
 * only queues a row, which the next save on the context writes.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Backup groups and collections (the BackupGroup set).</summary>
    public partial class BackupGroupRepository : DbRepository<BackupGroups>, IBackupGroupRepository
    {
        /// <summary>The value of a limit (MaxUsers, Allocated) that means no limit.</summary>
        private const int Unlimited = -1;

        /// <summary>Creates the repository over the context.</summary>
        public BackupGroupRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public Task<BackupGroups> GetGroupAsync(int id)
        {
            // At most one row can match the key; a deleted group gives null, as a missing one
            // does.
            return Set.SingleOrDefaultAsync(g => g.Id == id && !g.Deleted);
        }

        /// <inheritdoc />
        public Task<BackupGroups> GetRootCollectionAsync()
        {
            // If several undeleted root rows without a parent exist, the one with the lowest key
            // wins.
            return Set.Where(g => g.GroupType == (int)GroupType.Root && g.ParentId == null && !g.Deleted).OrderBy(g => g.Id).FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        public Task<string> GetCollectionPathAsync(int collectionId)
        {
            // This is an inner join, so a group with no BackupGroupPath row gives null, as does a
            // group of another type such as a plain group.
            return (from g in Set
                    join p in Context.BackupGroupPath on g.Id equals p.Id
                    where g.Id == collectionId && !g.Deleted && (g.GroupType == (int)GroupType.Collection || g.GroupType == (int)GroupType.Root)
                    select p.GroupPath).SingleOrDefaultAsync();
        }

        /// <inheritdoc />
        public Task<bool> DoesGroupWithNameExistAsync(int parentId, string name)
        {
            // Deleted children do not count, so a name freed by a deletion can be used again.
            return Set.AnyAsync(g => g.ParentId == parentId && g.Name == name && !g.Deleted);
        }

        /// <inheritdoc />
        public async Task<bool> DoesCollectionHaveUnlimitedLicencesForSignup(int collectionId)
        {
            var collection = await GetGroupAsync(collectionId);
            // Missing, deleted, non-collection (the root included) and limited collections are all
            // refused; only MaxUsers of -1 passes.
            if (collection == null || collection.GroupType != (int)GroupType.Collection || collection.MaxUsers != Unlimited)
            {
                return false;
            }
            // True when no plugin row has a set allocation, so a collection without plugin rows
            // counts as unlimited; allocations of -1 and 5 give false.
            return !await Context.BackupGroupPlugin.AnyAsync(p => p.BackupGroupId == collectionId && p.Allocated != Unlimited);
        }

        /// <inheritdoc />
        public async Task<BackupGroups> CreateCollectionNewFromParentAsync(string name, BackupGroups parent)
        {
            // GroupGuid, GroupKey and AdminKey each get a new GUID of their own; properties not
            // named here are not copied from the parent.
            var collection = new BackupGroups
            {
                Name = name,
                GroupType = (int)GroupType.Collection,
                ParentId = parent.Id,
                GroupGuid = Guid.NewGuid(),
                GroupKey = Guid.NewGuid().ToString(),
                AdminKey = Guid.NewGuid().ToString(),
                CreatedOn = DateTime.UtcNow,
                BackupServerId = parent.BackupServerId,
                NewBackupServerId = parent.NewBackupServerId,
                StoragePoolId = parent.StoragePoolId,
                MaxUsers = parent.MaxUsers,
                MaxSize = parent.MaxSize,
                OverSpill = parent.OverSpill,
                DefaultLimit = parent.DefaultLimit,
                NotifyType = parent.NotifyType,
                RollupWindowMin = parent.RollupWindowMin,
                RollupWindowMax = parent.RollupWindowMax,
                RollupMonthly = parent.RollupMonthly,
                RollupCount = parent.RollupCount,
                RollupCountOnMirror = parent.RollupCountOnMirror,
                DisableAccountAfter = parent.DisableAccountAfter,
                DeleteAccountAfter = parent.DeleteAccountAfter,
                MirroringEnabled = parent.MirroringEnabled,
                MirrorPriority = parent.MirrorPriority,
                RestoreFromMirrorEnabled = parent.RestoreFromMirrorEnabled,
                AutoUpdate = parent.AutoUpdate,
                HSMEnabled = parent.HSMEnabled,
                SisBehaviour = parent.SisBehaviour,
                SmallFileThreshold = parent.SmallFileThreshold,
                ClientMaxVersion = parent.ClientMaxVersion,
                ProfiledSettings = parent.ProfiledSettings
            };
            Set.Add(collection);
            // Saved at once so the new collection has its key when it is returned.
            await Context.SaveChangesAsync();
            return collection;
        }

        /// <inheritdoc />
        public async Task CopyFeaturesAndLicencesFromParentAsync(int groupId)
        {
            // Throws when the key is unknown; deleted groups are not filtered out here.
            var group = await Set.SingleAsync(g => g.Id == groupId);
            var allocations = await Context.BackupGroupPlugin.Where(p => p.BackupGroupId == group.ParentId).ToListAsync();
            foreach (var allocation in allocations)
            {
                // Existing allocations of the group are not checked, so each call adds another row
                // for each plugin of the parent.
                Context.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = groupId, PluginId = allocation.PluginId, Allocated = allocation.Allocated });
            }
            await Context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public void Audit(AuditBackupGroups audit)
        {
            // Nothing is written until a SaveChanges on the shared context runs, which may come
            // through another repository.
            Context.AuditBackupGroup.Add(audit);
        }
    }
}
