/*
 * Links a cluster row to a backup group row by their integer keys, with a Deleted flag.
 */
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    public class KubernetesClusterBackupSets
    {
        public int Id { get; set; }

        public int ClusterId { get; set; }

        public int BackupGroupId { get; set; }

        public bool Deleted { get; set; }
    }
}
