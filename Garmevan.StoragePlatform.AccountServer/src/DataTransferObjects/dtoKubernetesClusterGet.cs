/*
 * Adds a stored int Id and a Deleted flag to the installation id and name that
 * dtoKubernetesClusterCreate carries.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A Kubernetes cluster (api/kubernetes).</summary>
    public class dtoKubernetesClusterGet
    {
        public int Id { get; set; }
        public Guid InstallationId { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
    }
}
