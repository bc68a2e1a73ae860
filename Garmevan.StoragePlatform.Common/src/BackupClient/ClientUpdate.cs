/*
 * Describes one installable update package: its platform, edition, protocol and brand
 * compatibility, architecture, plugin, service pack, update type, version, size and file location.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [Serializable]
    public class ClientUpdate
    {
        public string Platform { get; set; }

        public ClientType Edition { get; set; }

        public int ProtocolVersion { get; set; }

        public Version JavaDependancy { get; set; }

        public int BrandCompatibility { get; set; }

        public string FilePath { get; set; }

        public string Uri { get; set; }

        public string Architecture { get; set; }

        public int ArchitectureBits { get; set; }

        public int Plugin { get; set; }

        public int ServicePack { get; set; }

        public UpdateType UpdateType { get; set; }

        public Version Version { get; set; }

        public long FileSize { get; set; }

        public string BrandId { get; set; }

        /// <summary>
        /// Reads the client version from the name of the directory two levels above FilePath. For
        /// "updates/5.2.1/win/setup.exe", GetParent gives "updates/5.2.1/win", Parent gives
        /// "updates/5.2.1", and its name parses to 5.2.1. A null FilePath, a missing grandparent or
        /// a name that does not parse yields null.
        /// </summary>
        public Version ClientVersion
        {
            get
            {
                if (FilePath == null)
                    return null;

                var dirInfo = Directory.GetParent(FilePath).Parent;
                if (dirInfo == null)
                    return null;

                Version.TryParse(dirInfo.Name, out var v);
                return v;
            }
        }
    }
}
