/*
 * Carries everything a client sends with a request: identity, credentials, client type and
 * version, branding, Java runtime, plugins, properties, settings and backup analysis. It
 * implements IClientRequest as a plain settable object, whereas LegacyClientRequest implements the
 * same interface by parsing an XML stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    [Serializable]
    public class ClientRequest : IClientRequest
    {
        public int RequestId { get; set; }

        public int ProtocolVersion { get; set; }

        public string AccountGuid { get; set; }

        public string GroupName { get; set; }

        public string AccountName { get; set; }

        public string GroupKey { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// A string view over UserKey. Setting it stores the UTF-8 bytes of the text, and reading
        /// it decodes UserKey back, so both members describe the same key.
        /// </summary>
        public string EncryptionKey
        {
            get => Renvinex.Utilities.Strings.Conversion.FromUtf8(UserKey);
            set => UserKey = Renvinex.Utilities.Strings.Conversion.ToUtf8(value);
        }

        public byte[] UserKey { get; set; }

        public ClientType Type { get; set; }

        public int Limit { get; set; }

        public Version Version { get; set; }

        public int ServicePack { get; set; }

        public string Title { get; set; }

        public string Brand { get; set; }

        public int BrandCompatibilityVersion { get; set; }

        public Version BrandVersion { get; set; }

        public ClientJavaVM JVM { get; set; }

        public IDictionary<string, string> Properties { get; set; }

        public IDictionary<string, string> Settings { get; set; }

        public List<ClientPlugin> Plugins { get; set; }

        public ClientBackupAnalysis BackupAnalysis { get; set; }

        public string InfoString { get; set; }

        public string Request { get; set; }

        /// <summary>
        /// The setter is private and no member of this class calls it; LegacyClientRequest instead
        /// derives this value from its settings and properties.
        /// </summary>
        public bool? BackupOperatorEnabled { get; private set; }

        public int Generation { get; set; }

        public string JreCompatibility { get; set; }

        public Version JrePackageVersion { get; set; }
    }
}
