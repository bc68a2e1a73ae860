using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Permissions of one backup group (service.GetBackupGroupsPermissions).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupPermissions
    {
    }
}
