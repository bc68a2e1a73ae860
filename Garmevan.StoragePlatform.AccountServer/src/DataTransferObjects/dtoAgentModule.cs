using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.BackupAgent;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The agent module updates for a remote machine: where the artifacts are fetched from, and the modules' signed manifests.</summary>
    public class dtoAgentModule
    {
        public List<string> artifactRoots { get; set; }

        public IEnumerable<AgentModule> boms { get; set; }
    }
}
