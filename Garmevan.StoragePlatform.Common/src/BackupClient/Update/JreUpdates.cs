/*
 * Parses JRE archives into items keyed by compatibility, platform, architecture and package
 * version, and wraps them in a JreUpdates. The compatibility comes from the name of the folder
 * holding the file. The other fields come from the lower-cased file name split on underscores, and
 * any failure is logged and the file yields null. Load passes the helper to the generic
 * UpdatesLoader with "java", "jre" and ".zip".
 */
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.FileSystem;
using System;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public partial class JreUpdates
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public class Item : IComparable<Item>
        {
            public FileInformation FileInfo { get; internal set; }

            /// <summary>
            /// The parent folder name as it appears in the path, not lower-cased like the file name
            /// parts.
            /// </summary>
            public string Compatibility { get; internal set; }

            public string OperatingSystem { get; internal set; }

            public string Architecture { get; internal set; }

            public int Bitness { get; internal set; }

            /// <summary>
            /// Architecture and bitness joined by an underscore, e.g. x86 and 64 give "x86_64"; the
            /// request's JVM architecture string is compared with this exactly.
            /// </summary>
            public string UpdateArchitecture => $"{Architecture}_{Bitness.ToString()}";

            public Version PackageVersion { get; internal set; }

            /// <summary>
            /// Sorts by compatibility first, using ordinal string order, then by package version
            /// within the same compatibility. Under ordinal order "11" sorts before "8" because '1'
            /// precedes '8'.
            /// </summary>
            public int CompareTo(Item other)
            {
                var compatibilityComparison = string.Compare(Compatibility, other.Compatibility, StringComparison.Ordinal);

                if (compatibilityComparison == 0)
                    return PackageVersion.CompareTo(other.PackageVersion);

                return compatibilityComparison;
            }
        }

        public IOrderedEnumerable<Item> Items { get; private set; }

        private partial class LoaderHelper : UpdatesLoader<JreUpdates, Item>.IHelper
        {
            public JreUpdates CreateUpdates(IOrderedEnumerable<Item> items)
            {
                return new JreUpdates
                {
                    Items = items
                };
            }

            public Item ItemFromFileInfo(FileInformation file)
            {
                var filePath = file.FullPath;

                try
                {
                    var fileName = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
                    var splitFileNameArray = fileName.Split('_');

                    return new Item
                    {
                        FileInfo = file,
                        Compatibility = ExtractJavaCompatFrom(file),
                        OperatingSystem = ExtractOperatingSystem(splitFileNameArray),
                        Architecture = ExtractArchitecture(splitFileNameArray),
                        Bitness = ExtractBitness(splitFileNameArray),
                        PackageVersion = ExtractJavaPackageVersion(splitFileNameArray)
                    };
                }
                catch (Exception ex)
                {
                    logger.Debug(Resources.Could_not_parse_update_file__0____1_, filePath, ex.Message);
                    return null;
                }
            }

            private static string ExtractJavaCompatFrom(FileInformation file)
            {
                // Level 0 gives the folder that directly contains the file.
                var javaCompat = file.GetParentFolderName();

                if (javaCompat == null)
                    throw new Exception($"Could not extract JRE Compatibility: Invalid JRE update file path: {file.FullPath}");

                return javaCompat;
            }
        }

        public static JreUpdates Load(IDirectorySupplier directorySupplier)
        {
            return Load(Renvinex.Utilities.Storage.FileSystem, directorySupplier);
        }

        internal static JreUpdates Load(Renvinex.Utilities.FileSystem.CommonFileSystem fileSystem, IDirectorySupplier directorySupplier)
        {
            return new UpdatesLoader<JreUpdates, Item>(
                new LoaderHelper(),
                "java",
                "jre",
                ".zip"
            ).Load(fileSystem, directorySupplier);
        }

        private JreUpdates()
        {
        }
    }
}
