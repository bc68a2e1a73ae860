namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The backups of a Kubernetes cluster into a backup group (api/kubernetes/BackupSets).</summary>
    public class dtoKubernetesClusterBackupSetGet
    {
        public int Id { get; set; }
        public dtoKubernetesClusterGet Cluster { get; set; }
        public bool Deleted { get; set; }
    }
}
