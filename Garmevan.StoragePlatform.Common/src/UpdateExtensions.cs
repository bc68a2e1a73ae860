/*
 * Picks items out of brand, JRE and client update lists and converts each kind of item into a
 * shared ClientUpdate record. The GetLatest overloads return the first item that matches their
 * filters. LatestAsClientUpdate wraps them and yields null when nothing matches.
 * GetAllClientUpdates filters client items lazily by version window, protocol range, operating
 * system and edition. Every ToClientUpdate copies the file path and size and tags the record with
 * the UpdateType for its kind.
 */
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities.Strings;
using BrandItem = Garmevan.StoragePlatform.Common.BackupClient.Update.BrandUpdates.Item;
using ClientItem = Garmevan.StoragePlatform.Common.BackupClient.Update.ClientUpdates.Item;
using ConverterItem = Garmevan.StoragePlatform.Common.BackupClient.Update.ConverterUpdates.Item;
using JreItem = Garmevan.StoragePlatform.Common.BackupClient.Update.JreUpdates.Item;
using UpdaterItem = Garmevan.StoragePlatform.Common.BackupClient.Update.UpdaterUpdates.Item;

namespace Garmevan.StoragePlatform.Common
{
    internal static class UpdateExtensions
    {
        /// <summary>
        /// Yields null instead of throwing when no brand item matches, because the conversion is
        /// reached through a null-conditional call.
        /// </summary>
        public static ClientUpdate LatestAsClientUpdate(this IEnumerable<BrandItem> brandUpdates, string brandId, int brandCompatibility, ClientType clientType)
        {
            var item = brandUpdates.GetLatest(brandId, brandCompatibility, clientType);
            return item?.ToClientUpdate();
        }

        /// <summary>
        /// The first match wins. Brand id is compared with SameText, while edition and
        /// compatibility must be equal. No ordering is applied here, so the order of the incoming
        /// sequence decides which item comes back.
        /// </summary>
        public static BrandItem GetLatest(this IEnumerable<BrandItem> brandUpdates, string brandId, int brandCompatibility, ClientType clientType)
        {
            var item = brandUpdates.FirstOrDefault(update =>
                                                   update.BrandIdLowerCase.SameText(brandId) &&
                                                   update.Edition == clientType &&
                                                   update.BrandCompatibility == brandCompatibility);
            return item;
        }

        public static ClientUpdate LatestAsClientUpdate(this IEnumerable<JreItem> jreUpdates, string platform, int bitness, string javaCompatibility)
        {
            // Yields null when no JRE item matches, just like the brand overload.
            var item = jreUpdates.GetLatest(platform, bitness, javaCompatibility);
            return item?.ToClientUpdate();
        }

        /// <summary>
        /// Uses the same first-match rule as the brand lookup. Platform and Java compatibility are
        /// compared with SameText, and bitness must be equal.
        /// </summary>
        public static JreItem GetLatest(this IEnumerable<JreItem> jreUpdates, string platform, int bitness, string javaCompatibility)
        {
            var item = jreUpdates.FirstOrDefault(update =>
                update.OperatingSystem.SameText(platform) &&
                update.Bitness == bitness &&
                update.Compatibility.SameText(javaCompatibility));
            return item;
        }

        /// <summary>
        /// Updater items map only file data and version, so every other ClientUpdate field keeps
        /// its default.
        /// </summary>
        public static ClientUpdate ToClientUpdate(this UpdaterItem item) => new ClientUpdate
        {
            FilePath = item.FileInfo.FullPath,
            FileSize = item.FileInfo.Size,
            UpdateType = UpdateType.UpdateLoader,
            Version = item.Version
        };


        /// <summary>
        /// Version comes from PackageVersion, and the platform, architecture and bitness are copied
        /// for matching on the receiving side.
        /// </summary>
        public static ClientUpdate ToClientUpdate(this JreItem item) => new ClientUpdate
        {
            FilePath = item.FileInfo.FullPath,
            FileSize = item.FileInfo.Size,
            UpdateType = UpdateType.Jre,
            Platform = item.OperatingSystem,
            Architecture = item.Architecture,
            ArchitectureBits = item.Bitness,
            Version = item.PackageVersion
        };

        /// <summary>
        /// BrandId is taken from the lower-case brand id field.
        /// </summary>
        public static ClientUpdate ToClientUpdate(this BrandItem item) => new ClientUpdate
        {
            FilePath = item.FileInfo.FullPath,
            FileSize = item.FileInfo.Size,
            UpdateType = UpdateType.BrandUpdate,
            Edition = item.Edition,
            BrandId = item.BrandIdLowerCase,
            Version = item.BrandVersion
        };

        /// <summary>
        /// ServicePack is set to 0 for every client item, whatever the source holds.
        /// </summary>
        public static ClientUpdate ToClientUpdate(this ClientItem item) => new ClientUpdate
        {
            FilePath = item.FileInfo.FullPath,
            FileSize = item.FileInfo.Size,
            UpdateType = UpdateType.BackupClient,
            Platform = item.OperatingSystem,
            Edition = item.Edition,
            ProtocolVersion = item.ProtocolVersion,
            JavaDependancy = item.LegacyJavaDependency,
            BrandCompatibility = item.BrandCompatibility,
            Version = item.Version,
            ServicePack = 0
        };

        /// <summary>
        /// Converter items, like updater items, map only file data and version.
        /// </summary>
        public static ClientUpdate ToClientUpdate(this ConverterItem item) => new ClientUpdate
        {
            FilePath = item.FileInfo.FullPath,
            FileSize = item.FileInfo.Size,
            UpdateType = UpdateType.Converter,
            Version = item.Version
        };

        /// <summary>
        /// The filter is deferred, so it runs only when the result is enumerated. Example with
        /// minClientVersion 2.0: with exactVersion false an item at 2.0 is excluded and 2.1 passes,
        /// while with exactVersion true only 2.0 passes. A null maxClientVersion leaves the upper
        /// version bound open.
        /// </summary>
        public static IEnumerable<ClientItem> GetAllClientUpdates(this IEnumerable<ClientItem> clientUpdates, string os, ClientType type, System.Version minClientVersion, bool exactVersion = false, int? maxProtocolVersion = null, System.Version maxClientVersion = null)
        {
            return clientUpdates.Where(update =>
            {
                if (exactVersion ? minClientVersion.Equals(update.Version) : update.Version > minClientVersion)
                {
                    if (maxClientVersion == null || update.Version <= maxClientVersion)
                    {
                        // The protocol must lie between 61 and Globals.MaxGen3ProtocolVersion,
                        // both inclusive, before the optional caller cap narrows it further.
                        if (update.ProtocolVersion <= Globals.MaxGen3ProtocolVersion && update.ProtocolVersion >= 61)
                        {
                            // A null maxProtocolVersion adds no extra upper limit.
                            if (maxProtocolVersion == null || update.ProtocolVersion <= maxProtocolVersion.Value)
                            {
                                return update.OperatingSystem.SameText(os) && update.Edition == type;
                            }
                        }
                    }
                }
                return false;
            });
        }

    }
}
