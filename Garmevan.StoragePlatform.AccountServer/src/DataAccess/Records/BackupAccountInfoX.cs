using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup account as its client is told about it: the row of the view BackupAccountInfo and the response built from it.</summary>
    public class BackupAccountInfoX : BackupAccountInfoBase<BackupAccountInfoX>
    {
        /// <summary>An empty row.</summary>
        public BackupAccountInfoX()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public BackupAccountInfoX(string columnName, object value) : base(columnName, value)
        {
        }

        /// <summary>
        /// What the client is told about its account: its group, limits, servers, profile and features; the setting key
        /// is derived from the data key when one is given.
        /// </summary>
        public ClientResponse GetClientResponse(byte[] dataKey)
        {
            string groupFeatures;
            using (var db = new StoragePlatformEntities())
            {
                groupFeatures = new GroupFeatureHelper(db).GetGroupFeatures(BackupGroupId);
            }

            return new ClientResponse
            {
                AccountGuid = Guid,
                AccountName = AccountName,
                GroupName = BackupGroup,
                GroupGuid = GroupGuid.ToString(),
                AllowOfflineAS = ASGlobals.Settings.AllowOfflineAS,
                DisplayAdvert = GroupForceAdvert,
                Disabled = !Active,
                Limit = Limit * Globals.OneMibibyte,
                HardLimit = HardLimit == null ? Limit * Globals.OneMibibyte : HardLimit.Value * Globals.OneMibibyte,
                Registered = Registered,
                StorageServer = StorageServerIpPort,
                MirrorServers = MirrorServer.IsNullOrEmpty() ? null : new[] { MirrorServerIpPort },
                LastBackup = LastBackupDate,
                BackupEnabled = BackupEnabled,
                SmallFileThreshold = SmallFileThreshold ?? 524288L,
                Profile = ParseProfile(),
                SettingKey = dataKey == null ? null : new System.Guid(Guid).CalcTransportKey(Dates.UnixToDateTime(0d), dataKey).ToBase64(Base64FormattingOptions.None),
                SlaveAccountServers = GetSlaveAccountServers(),
                ApplicationInsights = Globals.BaseSettings.ClientInstrumentationEnabled ? GetClientInstrumenation(ClientInstrumentation, BackupGroup, AccountName) : null,
                SupportsDataErasures = ClientProtocolVersion >= SPConstants.ClientProtocolDataErasureSupportVersion,
                PublicAccessURL = ASGlobals.PublicAccessURL,
                Features = groupFeatures.CSVtoList<int>()?.ToArray(),
            };
        }
    }

    /// <summary>Rows of the view BackupAccountInfo, as BackupAccountInfoX.</summary>
    public class BackupAccountInfoXCollection : ActiveList<BackupAccountInfoX, BackupAccountInfoXCollection>
    {
    }
}
