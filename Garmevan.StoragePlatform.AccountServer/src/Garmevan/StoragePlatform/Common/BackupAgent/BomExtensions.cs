using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Newtonsoft.Json.Linq;

using NLog;

namespace Garmevan.StoragePlatform.Common.BackupAgent
{
    /// <summary>Choosing the agent modules for a remote machine from the manifests here and those it already has.</summary>
    public static class BomExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The manifests of the modules on the remote machine (its environment's "boms": signed modules) whose signature
        /// a trusted certificate verifies; others are left out.
        /// </summary>
        public static IEnumerable<Bom> SelectRemoteBoms(this JObject remoteEnvironment, BomCertificateStore trustedCertificates)
        {
            if (!(remoteEnvironment["boms"] is JArray modules))
            {
                yield break;
            }

            foreach (var module in modules.Select(m => m.ToObject<AgentModule>()))
            {
                Bom bom = null;
                try
                {
                    if (trustedCertificates.VerifySignature(Convert.FromBase64String(module.certificate), Convert.FromBase64String(module.signature), Encoding.UTF8.GetBytes(module.bom)))
                    {
                        bom = Bom.Parse(module);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("A module manifest of the remote machine was left out: {0}", e.Message);
                }

                if (bom != null)
                {
                    yield return bom;
                }
            }
        }

        /// <summary>The manifests whose every requirement the remote environment meets (the value at the requirement's path).</summary>
        public static IEnumerable<Bom> WhereRequirementsAreMet(this IEnumerable<Bom> boms, JObject remoteEnvironment)
        {
            return boms.Where(bom => bom.requirements == null || bom.requirements.All(requirement =>
            {
                var token = remoteEnvironment.SelectToken(requirement.Key);
                return token != null && token.Type != JTokenType.Null && requirement.Value.Matches(token.ToString());
            }));
        }

        /// <summary>The newest manifest of each module; at equal versions the one the remote machine has.</summary>
        public static IEnumerable<Bom> SelectLatestBoms(this IEnumerable<Bom> boms)
        {
            return boms.GroupBy(bom => bom.name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(bom => bom.SanitisedVersion).ThenBy(bom => bom.FilePath == null ? 0 : 1).First());
        }

        /// <summary>The signed manifests of the modules to send (those from this server).</summary>
        public static List<AgentModule> ToAgentModules(this IEnumerable<Bom> boms)
        {
            return boms.Where(bom => bom.FilePath != null).Select(bom => bom.Module).ToList();
        }
    }
}
