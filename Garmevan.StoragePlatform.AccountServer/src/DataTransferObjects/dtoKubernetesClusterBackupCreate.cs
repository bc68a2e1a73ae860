using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A backup of a Kubernetes cluster by a backup account (api/kubernetes/Backups).</summary>
    public class dtoKubernetesClusterBackupCreate
    {
        public Guid BackupAccountGuid { get; set; }
        public DateTime BackupDate { get; set; }
        public string KubernetesVersion { get; set; }
        public int NodeCount { get; set; }
        public int Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>Seconds the backup took.</summary>
        public long Duration { get; set; }
        public long BackupSize { get; set; }
        public bool BackupHasErrors { get; set; }
        public bool BackupHasWarnings { get; set; }
    }
}
