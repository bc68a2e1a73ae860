using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.BackupAgent
{
    /// <summary>
    /// The bill of materials (manifest) of an agent module: its name and version, the requirements a machine must meet
    /// (a predicate per value of the machine's environment) and its artifacts. A manifest travels signed (AgentModule:
    /// its text, the signature and the signing certificate, Base64). On this server a manifest is a file "name.bom" with
    /// "name.bom.sig" and "name.bom.cer" beside it.
    /// </summary>
    public sealed class Bom
    {
        public string name { get; set; }

        public string version { get; set; }

        public Dictionary<string, BomPredicate> requirements { get; set; }

        public List<BomArtifact> artifacts { get; set; }

        /// <summary>The manifest's file on this server; null for a module that is already on the remote machine.</summary>
        [JsonIgnore]
        public string FilePath { get; set; }

        /// <summary>The signed manifest as it is handed on.</summary>
        [JsonIgnore]
        public AgentModule Module { get; set; }

        /// <summary>The module's version as it compares.</summary>
        [JsonIgnore]
        public Version SanitisedVersion => BomPredicate.GetSanitisedVersion(version) ?? new Version(0, 0);

        /// <summary>The manifest of the signed module; the file path stays null.</summary>
        public static Bom Parse(AgentModule module)
        {
            var bom = JsonConvert.DeserializeObject<Bom>(module.bom) ?? throw new InvalidDataException("An empty manifest");
            bom.Module = module;
            return bom;
        }

        /// <summary>The manifest of the file, with its signature and certificate from the files beside it.</summary>
        public static Bom Load(string path)
        {
            var module = new AgentModule
            {
                bom = File.ReadAllText(path, Encoding.UTF8),
                signature = File.ReadAllText(path + ".sig").Trim(),
                certificate = File.ReadAllText(path + ".cer").Trim(),
            };
            var bom = Parse(module);
            bom.FilePath = path;
            return bom;
        }

        public override string ToString() => name + " " + version;
    }
}
