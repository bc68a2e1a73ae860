using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>The console users and their roles on one backup group (service.GetBackupGroupsPermissions).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupPermissions
    {
        /// <summary>Name of the group.</summary>
        public string groupName;

        /// <summary>The users that hold a role on the group.</summary>
        public Permission2[] permissions;
    }
}
