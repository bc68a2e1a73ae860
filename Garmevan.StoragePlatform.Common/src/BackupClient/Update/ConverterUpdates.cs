/*
 * Collects converter files as version-ordered items, in two flavours that differ only by file
 * extension. LoadJarItems and LoadJsonItems each build a generic UpdatesLoader with the same
 * LoaderHelper and the strings "client" and "converter", passing ".jar" or ".json". The loader
 * calls ItemFromFileInfo for each file, and CreateUpdates wraps the ordered result.
 */
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.FileSystem;
using System;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public partial class ConverterUpdates
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds only the file and a version, so two converter files with equal versions compare as
        /// equal.
        /// </summary>
        public class Item : IComparable<Item>
        {
            public FileInformation FileInfo { get; internal set; }

            public Version Version { get; internal set; }

            public int CompareTo(Item other)
            {
                return Version.CompareTo(other.Version);
            }
        }

        public IOrderedEnumerable<Item> Items { get; private set; }

        private partial class LoaderHelper : UpdatesLoader<ConverterUpdates, Item>.IHelper
        {
            public ConverterUpdates CreateUpdates(IOrderedEnumerable<Item> items)
            {
                return new ConverterUpdates
                {
                    Items = items
                };
            }

            public Item ItemFromFileInfo(FileInformation file)
            {
                var filePath = file.FullPath;

                try
                {
                    // The name is lower-cased and split on underscores before the version is read
                    // from its parts; any failure is logged and the file yields null rather than
                    // stopping the load.
                    var fileName = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
                    var splitFileNameArray = fileName.Split('_');

                    return new Item
                    {
                        FileInfo = file,
                        Version = ExtractClientVersion(splitFileNameArray)
                    };
                }
                catch (Exception ex)
                {
                    logger.Debug(Resources.Could_not_parse_update_file__0____1_, filePath, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Public entry points use the shared default file system; the internal overloads below
        /// take one explicitly.
        /// </summary>
        public static ConverterUpdates LoadJarItems(IDirectorySupplier directorySupplier)
        {
            return LoadJarItems(Renvinex.Utilities.Storage.FileSystem, directorySupplier);
        }

        public static ConverterUpdates LoadJsonItems(IDirectorySupplier directorySupplier)
        {
            return LoadJsonItems(Renvinex.Utilities.Storage.FileSystem, directorySupplier);
        }

        internal static ConverterUpdates LoadJarItems(Renvinex.Utilities.FileSystem.CommonFileSystem fileSystem, IDirectorySupplier directorySupplier)
        {
            return new UpdatesLoader<ConverterUpdates, Item>(
                new LoaderHelper(),
                "client",
                "converter",
                ".jar"
            ).Load(fileSystem, directorySupplier);
        }

        /// <summary>
        /// Identical to LoadJarItems apart from the extension, so both scans use the same helper
        /// and the same folder and prefix strings.
        /// </summary>
        internal static ConverterUpdates LoadJsonItems(Renvinex.Utilities.FileSystem.CommonFileSystem fileSystem, IDirectorySupplier directorySupplier)
        {
            return new UpdatesLoader<ConverterUpdates, Item>(
                new LoaderHelper(),
                "client",
                "converter",
                ".json"
            ).Load(fileSystem, directorySupplier);
        }

        private ConverterUpdates()
        {
        }
    }
}
