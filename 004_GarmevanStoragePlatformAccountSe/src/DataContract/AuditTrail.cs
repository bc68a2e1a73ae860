using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An entry of the audit trail (service.GetAuditTrail).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AuditTrail
    {
    }
}
