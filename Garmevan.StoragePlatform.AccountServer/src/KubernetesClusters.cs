/*
 * Describes a cluster by integer key, installation Guid, name and Deleted flag, with no navigation
 * properties.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    public class KubernetesClusters
    {
        public int Id { get; set; }
        public Guid InstallationId { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
    }
}
