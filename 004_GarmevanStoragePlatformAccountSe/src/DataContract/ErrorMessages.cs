using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Outcome for one account of service.UpdateUsersLimit and service.UpdateUsersType.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ErrorMessages
    {
    }
}
