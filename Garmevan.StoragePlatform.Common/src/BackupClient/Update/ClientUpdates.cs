/*
 * Parses client update archive names into items that carry platform, edition, protocol, Java and
 * brand requirements plus a version, and wraps them in a ClientUpdates. Load passes a LoaderHelper
 * to the generic UpdatesLoader, which calls ItemFromFileInfo for each file. The name is
 * lower-cased and split on underscores, and each field is read from its part; any exception is
 * logged and yields null. CreateUpdates wraps the ordered items, and Item.CompareTo orders them by
 * version only.
 */
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.FileSystem;
using System;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public partial class ClientUpdates
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public class Item : IComparable<Item>
        {
            public FileInformation FileInfo { get; internal set; }

            public string OperatingSystem { get; internal set; }

            public ClientType Edition { get; internal set; }

            public int ProtocolVersion { get; internal set; }

            public string JreCompatibility { get; internal set; }

            public Version LegacyJavaDependency { get; internal set; }

            /// <summary>
            /// Compared with the major version of brand items and with the request's brand
            /// compatibility version.
            /// </summary>
            public int BrandCompatibility { get; internal set; }

            public Version Version { get; internal set; }

            public int CompareTo(Item other)
            {
                return Version.CompareTo(other.Version);
            }
        }

        public IOrderedEnumerable<Item> Items { get; private set; }

        private partial class LoaderHelper : UpdatesLoader<ClientUpdates, Item>.IHelper
        {
            public ClientUpdates CreateUpdates(IOrderedEnumerable<Item> items)
            {
                return new ClientUpdates
                {
                    Items = items
                };
            }

            public Item ItemFromFileInfo(FileInformation file)
            {
                var filePath = file.FullPath;

                try
                {
                    // Lower-casing here makes the operating system part lower case; the edition
                    // part is upper-cased again before enum conversion.
                    var fileName = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
                    var splitFileNameArray = fileName.Split('_');

                    return new Item
                    {
                        FileInfo = file,
                        OperatingSystem = ExtractOperatingSystem(splitFileNameArray),
                        Edition = ExtractClientType(splitFileNameArray),
                        ProtocolVersion = ExtractProtocolVersion(splitFileNameArray),
                        JreCompatibility = ExtractJreCompatibility(splitFileNameArray),
                        LegacyJavaDependency = ExtractLegacyJavaDependency(splitFileNameArray),
                        BrandCompatibility = ExtractBrandCompatibility(splitFileNameArray),
                        Version = ExtractClientVersion(splitFileNameArray)
                    };
                }
                catch (Exception ex)
                {
                    logger.Debug(Resources.Could_not_parse_update_file__0____1_, filePath, ex.Message);
                    return null;
                }
            }

            private static string ExtractOperatingSystem(in string[] splitFileNameArray)
            {
                // Takes the second part; a one-part name throws, which ItemFromFileInfo catches.
                return splitFileNameArray[1];
            }

            private static ClientType ExtractClientType(in string[] splitFileNameArray)
            {
                var clientTypeStr = splitFileNameArray[2].ToUpper();
                var typeEnum = Renvinex.Utilities.Strings.Conversion.ToEnum<ClientType>(clientTypeStr);

                return typeEnum;
            }

            /// <summary>
            /// Reads the same raw compatibility part as JreCompatibility but keeps it as a full
            /// Version. For example, "1.8" becomes 1.8, while a single number such as "11" fails
            /// Version.TryParse and gives null.
            /// </summary>
            private static Version ExtractLegacyJavaDependency(in string[] splitFileNameArray)
            {
                var foundVersion = ExtractJreCompatibilityImpl(in splitFileNameArray);

                bool convertedToVersion = Version.TryParse(foundVersion, out var versionObject);
                if(!convertedToVersion)
                    return null;

                return versionObject;
            }

            /// <summary>
            /// The stored form is the raw part with a leading major version removed by
            /// StripMajorVersionIfExists.
            /// </summary>
            private static string ExtractJreCompatibility(in string[] splitFileNameArray)
            {
                var jreCompatibility = ExtractJreCompatibilityImpl(in splitFileNameArray);

                return StripMajorVersionIfExists(jreCompatibility);
            }

            /// <summary>
            /// Keeps only the minor number when the text parses as a Version with a positive minor.
            /// So "1.8" gives "8", "2.0" stays "2.0" because its minor is 0, and "11" stays "11"
            /// because a single number does not parse as a Version.
            /// </summary>
            private static string StripMajorVersionIfExists(string jreCompatibility)
            {
                var isValidVersion = Version.TryParse(jreCompatibility, out var versionObject);

                if (isValidVersion && versionObject.Minor > 0)
                    return versionObject.Minor.ToString();

                return jreCompatibility;
            }
        }

        public static ClientUpdates Load(IDirectorySupplier directorySupplier)
        {
            return Load(Renvinex.Utilities.Storage.FileSystem, directorySupplier);
        }

        /// <summary>
        /// The file system is a parameter so callers in this assembly can scan a different one; the
        /// public overload uses the shared default.
        /// </summary>
        internal static ClientUpdates Load(Renvinex.Utilities.FileSystem.CommonFileSystem fileSystem, IDirectorySupplier directorySupplier)
        {
            return new UpdatesLoader<ClientUpdates, Item>(
                new LoaderHelper(),
                "client",
                "clientupdate",
                ".zip"
            ).Load(fileSystem, directorySupplier);
        }

        private ClientUpdates()
        {
        }
    }
}
