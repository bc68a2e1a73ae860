using System;
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A value of a backup's analysis as the client reported it (service.GetSEBackupAnalysis).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class BackupAnalysis
    {
        /// <summary>GUID of the account.</summary>
        public string accountGuid;

        /// <summary>Name of the account.</summary>
        public string accountName;

        /// <summary>When the analysis was logged (UTC).</summary>
        public DateTime logDateTime;

        /// <summary>Name of the value.</summary>
        public string name;

        /// <summary>The value.</summary>
        public string value;
    }
}
