using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A console user with its access, as service.GetUserAccess lists it and service.EditUserAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class UserAccessInfo
    {
        /// <summary>Login name of the user.</summary>
        public string name;

        /// <summary>Full name of the user.</summary>
        public string fullName;

        /// <summary>Description of the user.</summary>
        public string description;

        /// <summary>New password (on an edit; empty: unchanged). Never listed.</summary>
        public string password;

        /// <summary>Whether the user administers all groups.</summary>
        public bool admin;

        /// <summary>Whether the user may only read.</summary>
        public bool readOnly;

        /// <summary>Whether the user administers the storage.</summary>
        public bool storageAdmin;

        /// <summary>Whether the user owns its tenant.</summary>
        public bool tenantOwner;

        /// <summary>Name of the collection the user administers (empty: none).</summary>
        public string adminGroup;

        /// <summary>E-mail address of the user.</summary>
        public string emailAddress;

        /// <summary>Whether the user is disabled.</summary>
        public bool disabled;

        /// <summary>Names of the access groups the user is in.</summary>
        public string[] groups;

        /// <summary>The brands the user may see.</summary>
        public string[] brands;
    }
}
