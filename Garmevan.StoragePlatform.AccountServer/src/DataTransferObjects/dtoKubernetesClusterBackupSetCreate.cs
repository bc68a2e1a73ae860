namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The backups of a Kubernetes cluster into a backup group (api/kubernetes/BackupSets).</summary>
    public class dtoKubernetesClusterBackupSetCreate
    {
        public int BackupGroupId { get; set; }
        public dtoKubernetesClusterCreate Cluster { get; set; }
    }
}
