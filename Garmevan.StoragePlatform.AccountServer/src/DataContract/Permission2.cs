using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A console user's role on a backup group; service.ModifyPermissionsForBackupGroups adds, changes or removes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Permission2
    {
        /// <summary>Name of the console user.</summary>
        public string userName;

        /// <summary>Name of the access role.</summary>
        public string roleName;

        /// <summary>True: take the user's role on the group away.</summary>
        public bool remove;
    }
}
