using System.Collections.Generic;

using Garmevan.StoragePlatform.Common.BackupAgent;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The manifests of the agent modules that this server offers.</summary>
    public interface IAgentModuleBoms
    {
        /// <summary>The manifests (read again when the cache is bypassed or old).</summary>
        IEnumerable<Bom> GetAgentModuleBoms(bool bypassCache);
    }
}
