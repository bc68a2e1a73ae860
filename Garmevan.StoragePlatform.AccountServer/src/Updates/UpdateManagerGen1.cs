using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>
    /// Updates of the first-generation agents, over the platform's update files (the update search path, as the
    /// platform's UpdateManager reads them): client updates, Java runtimes, and the check that an SE account may be
    /// converted to ESE (an ESE client update must be there for it).
    /// </summary>
    public class UpdateManagerGen1 : IUpdateManagerGen1
    {
        /// <summary>The brand of the platform's own clients.</summary>
        public const string DefaultBrand = "a5bp";

        /// <summary>The platform of the clients an account is converted for.</summary>
        public const string ConversionPlatform = "windows";

        private readonly IClientUpdateHelper clientUpdateHelper;

        public UpdateManagerGen1(IClientUpdateHelper clientUpdateHelper)
        {
            this.clientUpdateHelper = clientUpdateHelper;
        }

        /// <inheritdoc />
        public UpdateResult GetClientUpdates(ClientRequest clientRequest)
        {
            return UpdateManager.GetClientUpdates(clientRequest);
        }

        /// <inheritdoc />
        public string GetLatestJavaJre(string platform, int bitness)
        {
            return UpdateManager.GetLatestJavaJre(platform, bitness, null)?.FilePath;
        }

        /// <inheritdoc />
        public ClientUpdate GetLatestClientUpdate(string brand, string platform, ClientType clientType, Version minVersion)
        {
            return UpdateManager.GetLatestClientUpdate(brand, platform, clientType, minVersion, null);
        }

        /// <inheritdoc />
        public ConversionVerification VerifySeToEseConversion(string accountGuid, out List<ClientUpdate> updates, bool overrideCheck)
        {
            updates = new List<ClientUpdate>();
            var account = new BackupAccount(accountGuid);
            if (account.IsNew || account.Deleted)
            {
                return new ConversionVerification { IsAllowed = false, NotAllowedReasons = new[] { "The Backup Account " + accountGuid + " does not exist" } };
            }

            Version.TryParse(clientUpdateHelper.GetClientMaxVersion(account.BackupGroupId), out var maxVersion);
            var client = UpdateManager.GetLatestClientUpdate(DefaultBrand, ConversionPlatform, ClientType.ESE, null, maxVersion);
            if (client != null)
            {
                updates.Add(client);
            }
            else if (!overrideCheck)
            {
                return new ConversionVerification { IsAllowed = false, NotAllowedReasons = new[] { "No ESE client update is available on the AccountServer" } };
            }

            return new ConversionVerification { IsAllowed = true };
        }
    }
}
