/*
 * Contract for listing legacy accounts, upgrading them with a name-to-guid lookup string, and
 * updating one account with its data key and settings.
 */
using Garmevan.StoragePlatform.Common;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IAccountUpgradeHelper
    {
        IEnumerable<string> GetLegacyAccounts();

        void UpgradeLegacyAccounts(string nameGuidLookup);

        void UpdateAccount(CallContext callContext, string accountGuid, byte[] dataKey, string settings, string localSettings);
    }
}
