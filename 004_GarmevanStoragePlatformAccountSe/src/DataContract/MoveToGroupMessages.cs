using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Outcome for one account of service.MoveAccountsToGroup.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class MoveToGroupMessages
    {
    }
}
