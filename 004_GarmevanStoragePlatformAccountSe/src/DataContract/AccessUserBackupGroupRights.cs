using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Whether the calling console user may use all calls on a backup group (service.GetRights).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccessUserBackupGroupRights
    {
        /// <summary>True where the caller has every right in the group.</summary>
        public bool allowedall;
    }
}
