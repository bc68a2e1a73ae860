/*
 * Describes what a backup client reports about its own setup, as a data contract whose JSON member
 * names are the camelCase strings in each DataMember; UpdateRequestInfo carries it under
 * "detected". Each enum reserves 0 for Unknown, every bool starts false and every string null. So
 * an object built by a deserializer that skips initializers reads the same as one built with new
 * for any member missing from the input.
 */
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [DataContract]
    public class ClientDetectedInfo
    {
        [DataMember(Name = "edition")] public EditionTypes Edition { get; set; } = EditionTypes.Unknown;

        [DataMember(Name = "backupSetCount")] public int BackupSetCount { get; set; }

        [DataMember(Name = "backupType")] public BackupTypes BackupType { get; set; } = BackupTypes.Unknown;

        [DataMember(Name = "backupCyclic")] public bool BackupCyclic { get; set; } = false;

        [DataMember(Name = "patchMode")] public PatchModeTypes PatchMode { get; set; } = PatchModeTypes.Unknown;

        [DataMember(Name = "vpn")] public bool Vpn { get; set; } = false;

        [DataMember(Name = "proxyType")] public ProxyTypes ProxyType { get; set; } = ProxyTypes.Unknown;

        [DataMember(Name = "proxyCredentials")]
        public bool ProxyCredentials { get; set; } = false;

        [DataMember(Name = "remoteManagement")]
        public bool RemoteManagement { get; set; } = false;

        [DataMember(Name = "scriptsUsed")] public bool ScriptsUsed { get; set; } = false;

        [DataMember(Name = "systemStateUsed")] public bool SystemStateUsed { get; set; } = false;

        [DataMember(Name = "customBackupPriority")]
        public bool CustomBackupPriority { get; set; } = false;

        [DataMember(Name = "passwordCheckUsed")]
        public bool PasswordCheckUsed { get; set; } = false;

        [DataMember(Name = "minimumFreeSpaceUsed")]
        public bool MinimumFreeSpaceUsed { get; set; } = false;

        /// <summary>
        /// Version, brand and JVM strings are kept as sent and are not parsed here, so any format
        /// the client uses passes through unchanged.
        /// </summary>
        [DataMember(Name = "clientVersion")] public string ClientVersion { get; set; } = null;

        [DataMember(Name = "brandId")] public string BrandId { get; set; } = null;

        [DataMember(Name = "jvmVersion")] public string JvmVersion { get; set; } = null;

        /// <summary>
        /// Data contract serializers write enums as their numeric values, so renumbering members
        /// changes what stored or received numbers mean.
        /// </summary>
        public enum EditionTypes
        {
            Unknown = 0,
            SE = 1,
            DL = 2,
            BO = 3
        }

        public enum BackupTypes
        {
            Unknown = 0,
            Stream = 1,
            Staged = 2
        }

        public enum PatchModeTypes
        {
            Unknown = 0,
            Delta = 1,
            Binary = 2,
            Both = 3
        }

        public enum ProxyTypes
        {
            Unknown = 0,
            None = 1,
            Http = 2,
            Socks = 3
        }
    }
}
