/*
 * Builds a client request from the older XML login format. The stream constructor hands the input
 * to LoadLegacyFormat, which walks the elements in document order and fills members according to
 * each element's name. Properties, Settings, JVM and BackupAnalysis are created only when their
 * first element appears. InfoString, BackupOperatorEnabled, GroupKey and EncryptionKey are
 * computed from other members rather than stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    public class LegacyClientRequest : IClientRequest
    {
        /// <summary>
        /// Pre-creates Version as 0.0, JVM, Properties and Plugins so a request built by hand can
        /// be filled without null checks.
        /// </summary>
        public LegacyClientRequest()
        {
            Version = new Version();
            JVM = new ClientJavaVM();
            Properties = new Dictionary<string, string>();
            Plugins = new List<ClientPlugin>();
        }

        /// <summary>
        /// Only Plugins is created up front; the other collections and objects stay null unless the
        /// input contains the matching element.
        /// </summary>
        public LegacyClientRequest(Stream input)
        {
            Plugins = new List<ClientPlugin>();
            LoadLegacyFormat(input);
        }

        public int RequestId { get; set; }

        public string RequestName { get; set; }

        public int ProtocolVersion { get; set; }

        public string AccountGuid { get; set; }

        public string GroupName { get; set; }

        public string AccountName { get; set; }

        public string Password { get; set; }

        public string PasswordLegacy { get; set; }

        public byte[] UserKey { get; set; }

        public byte[] UserKeyLegacy1 { get; set; }

        public byte[] UserKeyLegacy2 { get; set; }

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

        /// <summary>
        /// Appends JVM details when JVM exists. With infoString "Version=V5.2.100 ProductType=se
        /// Title=Backup", OS "Windows 10" and VersionText "1.8.0_201", the result is that text
        /// followed by os="Windows 10" version="1.8.0_201".
        /// </summary>
        public string InfoString
        {
            get => infoString + (JVM == null
                       ? string.Empty
                       : " os=\"{0}\" version=\"{1}\"".FormatWith(JVM.OS, JVM.VersionText));
            set => infoString = value;
        }

        private string infoString;

        public string Request { get; set; }

        /// <summary>
        /// A "backup.enable.backupapi" setting takes precedence over a "backup_api_enabled"
        /// property, and the found value is compared with "true" by SameText; null means neither
        /// source holds the key.
        /// </summary>
        public bool? BackupOperatorEnabled
        {
            get
            {
                if (Settings != null)
                    if (Settings.ContainsKey("backup.enable.backupapi"))
                        return Settings["backup.enable.backupapi"].SameText("true");
                if (Properties?.GetValueOrDefault("backup_api_enabled") != null)
                    return Properties.GetValueOrDefault("backup_api_enabled").SameText("true");
                return null;
            }
        }

        public int Generation { get; set; }

        /// <summary>
        /// Stored in Properties under "groupkey", so a property element of that name sets it during
        /// loading; the setter writes into Properties, which must already exist.
        /// </summary>
        public string GroupKey
        {
            get => Properties.GetValueOrDefault("groupkey");
            set => Properties["groupkey"] = value;
        }

        public string EncryptionKey
        {
            get => Renvinex.Utilities.Strings.Conversion.FromUtf8(UserKey);
            set => UserKey = Renvinex.Utilities.Strings.Conversion.ToUtf8(value);
        }

        /// <summary>
        /// Always reads null and discards any assigned value; the legacy parser has no source for
        /// either member.
        /// </summary>
        public string JreCompatibility
        {
            get => null;
            set { }
        }

        public Version JrePackageVersion
        {
            get => null;
            set { }
        }

        public void LoadLegacyFormat(Stream input)
        {
            // Rewinds first, so the stream must support seeking; this also lets a stream that was
            // already read be parsed from its start.
            input.Position = 0;
            Request = "login";

            // Fragment conformance accepts several top-level elements, and skipping whitespace,
            // comments and processing instructions keeps those nodes from ending the element loop.
            var readerSettings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                ValidationType = ValidationType.None
            };

            using (var reader = XmlReader.Create(input, readerSettings))
            {
                // Attribute names match without regard to case, so requestID and requestid both
                // resolve; the table is cleared before each element.
                IDictionary<string, string> attributes =
                    new Dictionary<string, string>(8, StringComparer.OrdinalIgnoreCase);
                reader.MoveToContent();
                // Handles elements at any depth by name, and one closing tag after each element is
                // consumed. The loop ends at the first other node, such as a second closing tag in
                // a row, text or the end of input.
                while (reader.NodeType == XmlNodeType.Element)
                {
                    attributes.Clear();
                    Renvinex.Utilities.Collections.IO.ReadAttributes(reader, attributes);
                    switch (reader.Name)
                    {
                        case "request":
                            RequestId = int.Parse(attributes["requestID"]);
                            break;

                        case "user":
                            // Group and account names are upper-cased and stripped of
                            // PathSeparators characters at both ends; all four user attributes are
                            // required.
                            GroupName = attributes["groupname"].ToUpper().Trim(Renvinex.Utilities.Storage.PathSeparators);
                            AccountName = attributes["name"].ToUpper().Trim(Renvinex.Utilities.Storage.PathSeparators);
                            Password = attributes["password"];
                            // The same key feeds UserKey, through the EncryptionKey setter as
                            // UTF-8, and UserKeyLegacy1 through ToLegacyBytes.
                            var key = attributes["key"];
                            EncryptionKey = key;
                            UserKeyLegacy1 = Renvinex.Utilities.Strings.Conversion.ToLegacyBytes(key);
                            break;

                        case "property":
                            // Created on first use with the default case-sensitive comparer,
                            // unlike the attribute table.
                            if (Properties == null)
                                Properties = new Dictionary<string, string>(8);
                            var propertyName = attributes["name"];
                            Properties[propertyName] = attributes["value"];
                            // These name checks are exact and case-sensitive, so a property named
                            // "AssignedName" is stored but does not set AccountGuid.
                            if (propertyName.Equals("assignedname"))
                                AccountGuid = attributes["value"];
                            else if (propertyName.Equals("request"))
                                Request = attributes["value"];
                            break;

                        case "setting":
                            if (Settings == null)
                                Settings = new Dictionary<string, string>();
                            Settings[attributes["name"]] = attributes["value"];
                            break;

                        case "app":
                            // The upper-cased producttype must name a ClientType member, and title
                            // and version are required, while brand, servicepack and build fall
                            // back to defaults; an unparsable service pack becomes 0.
                            Type = Renvinex.Utilities.Strings.Conversion.ToEnum<ClientType>(attributes["producttype"].ToUpper());
                            Title = attributes["title"].Trim();
                            Brand = attributes.GetValueOrDefault("brand", "A5BP");
                            int.TryParse(attributes.GetValueOrDefault("servicepack", "0"), out var servicePack);
                            ServicePack = servicePack;
                            // Every capital V and every dash is removed before the parts are
                            // joined. For version "V5.2" and build "100", Version is parsed from
                            // "5.2.100"; with no build attribute it is parsed from "5.2.0".
                            var versionText = attributes["version"].Trim().Replace("V", string.Empty);
                            var buildText = attributes.GetValueOrDefault("build", "0").Trim().Replace("-", string.Empty);
                            Version = Renvinex.Utilities.Strings.Conversion.ToVersion(versionText + "." + buildText, null);
                            // Saved to the backing field so the InfoString getter can append JVM
                            // details later; producttype keeps its original case here.
                            infoString = "Version=V{0}.{1} ProductType={2} Title={3}".FormatWith(
                                versionText.Trim(), buildText, attributes["producttype"].Trim(), Title);
                            if (Plugins == null)
                                Plugins = new List<ClientPlugin>(8);
                            // The application itself is listed as a plugin numbered by its
                            // ClientType value, which the Nr setter may remap.
                            Plugins.Add(new ClientPlugin
                            {
                                Nr = (int)Type,
                                Name = Renvinex.Utilities.Strings.Conversion.ConvertToString(Type),
                                Description = Title,
                                Version = Version
                            });
                            break;

                        case "vminfo":
                            if (JVM == null)
                                JVM = new ClientJavaVM();
                            JVM.Provider = attributes["provider"];
                            JVM.OS = attributes["os"];
                            // Anything from the first dash on is dropped, so "10.0-1234" parses as
                            // 10.0.
                            if (attributes.ContainsKey("osversion"))
                            {
                                var osVersion = attributes["osversion"];
                                var osDash = osVersion.IndexOf('-');
                                if (osDash >= 0)
                                    osVersion = osVersion.Substring(0, osDash);
                                JVM.OSVersion = Renvinex.Utilities.Strings.Conversion.ToVersion(osVersion, null);
                            }

                            JVM.OSArchitecture = attributes.GetValueOrDefault("osarch");
                            JVM.VersionText = attributes.GetValueOrDefault("version");
                            // Without version text, JVM.Version keeps whatever it held before.
                            if (Renvinex.Utilities.Strings.Formatting.IsNullOrEmpty(JVM.VersionText))
                                break;
                            var jvmVersion = JVM.VersionText.Trim().Replace("_", ".");
                            var jvmDash = jvmVersion.IndexOf('-');
                            if (jvmDash >= 0)
                                jvmVersion = jvmVersion.Substring(0, jvmDash);
                            JVM.Version = Renvinex.Utilities.Strings.Conversion.ToVersion(jvmVersion, null);
                            break;

                        case "plugin":
                            if (Plugins == null)
                                Plugins = new List<ClientPlugin>(8);
                            // uid_32 supplies the plugin number and passes through the remapping
                            // in the Nr setter, which leaves the raw value in OldNr; name,
                            // description and version are required.
                            var plugin = new ClientPlugin
                            {
                                Nr = int.Parse(attributes["uid_32"]),
                                Name = attributes["name"],
                                Description = attributes["description"],
                                Version = Renvinex.Utilities.Strings.Conversion.ToVersion(attributes["version"], null)
                            };
                            Plugins.Add(plugin);
                            break;

                        case "backup-analysis":
                            if (BackupAnalysis == null)
                                BackupAnalysis = new ClientBackupAnalysis();
                            // An existing analysis object is reused, so a second backup-analysis
                            // element adds its entries to the same tables.
                            BackupAnalysis.BackupSucceeded = attributes.ValueEquals("success", "true");
                            // An empty element has no children and no end tag, so the outer Read
                            // after the switch moves past it.
                            if (reader.IsEmptyElement)
                                break;
                            reader.Read();
                            // Reads the children in turn; names other than warning and exception
                            // are skipped, and the loop stops at the closing backup-analysis tag.
                            while (reader.NodeType == XmlNodeType.Element)
                            {
                                attributes.Clear();
                                Renvinex.Utilities.Collections.IO.ReadAttributes(reader, attributes);
                                switch (reader.Name)
                                {
                                    case "warning":
                                        // Add throws on a name already present, and int.Parse
                                        // throws on a missing or non-numeric value.
                                        BackupAnalysis.Warnings.Add(attributes["name"], int.Parse(attributes["value"]));
                                        break;
                                    case "exception":
                                        BackupAnalysis.Exceptions.Add(attributes["name"], int.Parse(attributes["value"]));
                                        break;
                                }

                                // A single Read per child reaches the next sibling only when the
                                // child is an empty element.
                                reader.Read();
                            }

                            // Consumes the closing backup-analysis tag, which already lands on the
                            // next sibling, so the outer loop's Read is skipped.
                            reader.ReadEndElement();
                            continue;
                    }

                    // Moves past the start tag. For an element with content this lands on its
                    // first child, or on its closing tag, which is consumed here so the loop can
                    // continue with the next element.
                    reader.Read();
                    if (reader.NodeType == XmlNodeType.EndElement)
                        reader.ReadEndElement();
                }
            }
        }
    }
}
