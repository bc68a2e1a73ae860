using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Backup groups and collections (the BackupGroup set).</summary>
    public partial interface IBackupGroupRepository : IDbRepository<BackupGroups>
    {
        /// <summary>Returns the group that is not deleted with the key, or null.</summary>
        Task<BackupGroups> GetGroupAsync(int id);

        /// <summary>Returns the root collection, or null.</summary>
        Task<BackupGroups> GetRootCollectionAsync();

        /// <summary>Returns the path (Root/Collection/...) of the collection that is not deleted with the key, or
        /// null.</summary>
        Task<string> GetCollectionPathAsync(int collectionId);

        /// <summary>True when the parent has a group, not deleted, of that name.</summary>
        Task<bool> DoesGroupWithNameExistAsync(int parentId, string name);

        /// <summary>True when the collection has no limit on its accounts (MaxUsers -1) and none on its
        /// plugins (every allocation -1).</summary>
        Task<bool> DoesCollectionHaveUnlimitedLicencesForSignup(int collectionId);

        /// <summary>Creates and saves a collection under the parent with the parent's settings.</summary>
        Task<BackupGroups> CreateCollectionNewFromParentAsync(string name, BackupGroups parent);

        /// <summary>Gives the group the plugin (feature and licence) allocations of its parent and saves
        /// them.</summary>
        Task CopyFeaturesAndLicencesFromParentAsync(int groupId);

        /// <summary>Adds an audit row of a group; it is written by the next SaveChanges.</summary>
        void Audit(AuditBackupGroups audit);
    }
}
