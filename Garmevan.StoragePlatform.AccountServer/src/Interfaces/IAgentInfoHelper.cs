using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Keeps what the backup client of an account tells of itself in its requests.</summary>
    public interface IAgentInfoHelper
    {
        /// <summary>Stores the client's address, generation (a generation is never set back) and protocol version on the account.</summary>
        void UpdateAgentInfo(int accountId, UserAgentInfo agentInfo);
    }
}
