using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A Kubernetes cluster, named by its installation id (api/kubernetes).</summary>
    public class dtoKubernetesClusterCreate
    {
        public Guid InstallationId { get; set; }
        public string Name { get; set; }
    }
}
