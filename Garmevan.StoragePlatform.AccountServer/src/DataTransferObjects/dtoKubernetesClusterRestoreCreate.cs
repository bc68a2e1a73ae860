using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A restore of a Kubernetes cluster from a backup account (api/kubernetes/Restores).</summary>
    public class dtoKubernetesClusterRestoreCreate
    {
        public Guid BackupAccountGuid { get; set; }
        public DateTime RestoreDate { get; set; }
        public DateTime BackupDate { get; set; }
        public int Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>Seconds the restore took.</summary>
        public long Duration { get; set; }
        public long RestoreSize { get; set; }
        public bool RestoreHasErrors { get; set; }
        public bool RestoreHasWarnings { get; set; }
    }
}
