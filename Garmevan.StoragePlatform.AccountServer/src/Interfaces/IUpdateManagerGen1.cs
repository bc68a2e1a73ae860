using System;
using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Updates of the first-generation (non-Java) backup clients.</summary>
    public interface IUpdateManagerGen1
    {
        /// <summary>The updates that an old agent's request asks for.</summary>
        UpdateResult GetClientUpdates(ClientRequest clientRequest);

        /// <summary>The file of the newest Java runtime for the platform and bitness; null when there is none.</summary>
        string GetLatestJavaJre(string platform, int bitness);

        /// <summary>The newest client update of the brand, platform and client type from <paramref name="minVersion"/> on; null when there is none.</summary>
        ClientUpdate GetLatestClientUpdate(string brand, string platform, ClientType clientType, Version minVersion);

        /// <summary>Whether the account's data may be converted to the later (ESE) format, with the client updates that the conversion needs.</summary>
        ConversionVerification VerifySeToEseConversion(string accountGuid, out List<ClientUpdate> updates, bool overrideCheck);
    }
}
