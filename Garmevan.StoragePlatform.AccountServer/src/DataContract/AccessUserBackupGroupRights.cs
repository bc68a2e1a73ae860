using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Whether the calling console user may use all calls on a backup group (group.GetRights), else the calls its roles on the group give.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccessUserBackupGroupRights
    {
        /// <summary>True where the caller has every right in the group.</summary>
        public bool allowedall;

        /// <summary>The calls (lower-case XML-RPC names) the caller's roles on the group, or on a collection above it, give.</summary>
        public string[] rights;
    }
}
