using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupAgent;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The manifests of the agent modules in the folder "boms" of the artifacts path (Bom.Load), kept for
    /// <see cref="CacheTime"/>.
    /// </summary>
    public class AgentModuleBoms : IAgentModuleBoms
    {
        /// <summary>How long the manifests read are used before they are read again.</summary>
        public static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(10);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object Gate = new object();
        private static List<Bom> cached;
        private static DateTime readAt;

        /// <summary>The folder of the manifests.</summary>
        public static string BomFolder => Path.Combine(Globals.BaseSettings.ArtifactsPath ?? ".", "boms");

        /// <inheritdoc />
        public IEnumerable<Bom> GetAgentModuleBoms(bool bypassCache)
        {
            lock (Gate)
            {
                if (bypassCache || cached == null || DateTime.UtcNow - readAt > CacheTime)
                {
                    cached = Read();
                    readAt = DateTime.UtcNow;
                }

                return cached;
            }
        }

        private static List<Bom> Read()
        {
            var boms = new List<Bom>();
            if (!Directory.Exists(BomFolder))
            {
                return boms;
            }

            foreach (var path in Directory.GetFiles(BomFolder, "*.bom").OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    boms.Add(Bom.Load(path));
                }
                catch (Exception e)
                {
                    logger.Warn("The module manifest {0} was left out: {1}", path, e.Message);
                }
            }

            return boms;
        }
    }
}
