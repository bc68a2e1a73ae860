/*
 * Turns brand update archives into sortable items and wraps them in a BrandUpdates. Load hands the
 * generic UpdatesLoader a LoaderHelper and three fixed strings. The loader calls ItemFromFileInfo
 * for each file, which drops the extension, splits the name on underscores and fills an Item from
 * the parts; if any part fails to parse, it logs the file and returns null. CreateUpdates then
 * wraps the ordered items, and the private constructor leaves creation to that helper.
 */
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.FileSystem;
using System;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public partial class BrandUpdates
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public class Item : IComparable<Item>
        {
            public FileInformation FileInfo { get; internal set; }

            public ClientType Edition { get; internal set; }

            private string brandIdLowerCase;
            /// <summary>
            /// Computed on first read and cached afterwards; reading it while BrandIdOriginal is
            /// null throws.
            /// </summary>
            public string BrandIdLowerCase => brandIdLowerCase ?? (brandIdLowerCase = BrandIdOriginal.ToLowerInvariant());

            public string BrandIdOriginal { get; internal set; }

            public Version BrandVersion { get; internal set; }

            /// <summary>
            /// Major part of the brand version, e.g. 3.2.1 gives 3; compatibility checks compare it
            /// with the brand compatibility of clients and requests.
            /// </summary>
            public int BrandCompatibility => BrandVersion.Major;

            /// <summary>
            /// Orders by version alone and ignores brand id and edition.
            /// </summary>
            public int CompareTo(Item other)
            {
                return BrandVersion.CompareTo(other.BrandVersion);
            }
        }

        public IOrderedEnumerable<Item> Items { get; private set; }

        private static ClientType ExtractClientType(in string[] splitFileNameArray)
        {
            // Takes the second underscore part and upper-cases it before enum conversion; a name
            // with fewer than two parts throws here, which ItemFromFileInfo turns into a null
            // item.
            var clientTypeStr = splitFileNameArray[1].ToUpper();
            var typeEnum = Renvinex.Utilities.Strings.Conversion.ToEnum<ClientType>(clientTypeStr);

            return typeEnum;
        }

        private class LoaderHelper : UpdatesLoader<BrandUpdates, Item>.IHelper
        {
            public BrandUpdates CreateUpdates(IOrderedEnumerable<Item> items)
            {
                return new BrandUpdates
                {
                    Items = items
                };
            }

            public Item ItemFromFileInfo(FileInformation file)
            {
                var filePath = file.FullPath;
                try
                {
                    var fileName = Path.GetFileNameWithoutExtension(filePath);
                    var splitFileNameArray = fileName.Split('_');

                    var brandId = ExtractBrandId(splitFileNameArray);
                    return new Item
                    {
                        FileInfo = file,
                        Edition = ExtractClientType(splitFileNameArray),
                        BrandIdOriginal = brandId,
                        BrandVersion = ExtractBrandVersion(splitFileNameArray)
                    };
                }
                catch (Exception ex)
                {
                    // Any parse failure is only logged at debug level, and the file yields no
                    // item.
                    logger.Debug(Resources.Could_not_parse_update_file__0____1_, filePath, ex.Message);
                    return null;
                }
            }
        }

        public static BrandUpdates Load(IDirectorySupplier directorySupplier)
        {
            return Load(Renvinex.Utilities.Storage.FileSystem, directorySupplier);
        }

        internal static BrandUpdates Load(Renvinex.Utilities.FileSystem.CommonFileSystem fileSystem, IDirectorySupplier directorySupplier)
        {
            return new UpdatesLoader<BrandUpdates, Item>(
                    new LoaderHelper(),
                    "brand",
                    "brandupdate",
                    ".zip"
                ).Load(fileSystem, directorySupplier);
        }

        private BrandUpdates()
        {
        }
    }
}
