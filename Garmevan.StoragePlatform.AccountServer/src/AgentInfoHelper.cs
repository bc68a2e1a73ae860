using System;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Stores the address the backup client last called from (BackupAccount.ClientLastIP), the client generation it
    /// runs and its protocol version. The other parts of the user agent (version, OS, Java VM) have no column here and are not kept.
    /// </summary>
    public class AgentInfoHelper : IAgentInfoHelper
    {
        /// <inheritdoc />
        public void UpdateAgentInfo(int accountId, UserAgentInfo agentInfo)
        {
            var account = new BackupAccount(accountId);
            if (account.IsNew || agentInfo == null)
            {
                return;
            }

            account.ClientLastIP = agentInfo.ClientAddress;
            if (agentInfo.Generation.HasValue && agentInfo.Generation.Value > account.Generation)
            {
                account.Generation = agentInfo.Generation.Value;
            }

            if (agentInfo.ProtocolVer.HasValue)
            {
                account.ClientProtocolVersion = agentInfo.ProtocolVer.Value;
            }

            account.ModifiedOn = DateTime.UtcNow;
            account.Save();
        }
    }
}
