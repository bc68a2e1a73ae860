/*
 * Adds up per-mount-point statistics held as string key/value pairs keyed by mount point Guid.
 * Sizes and file counts are parsed from the string values and summed, either across all mount
 * points or per mount point. A null statistics dictionary gives zero totals and an empty lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Indexing.Gen3;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Indexing
{
    public class MountPointStatistics
    {
        private readonly Dictionary<Guid, Dictionary<string, string>> statistics;

        public MountPointStatistics(Dictionary<Guid, Dictionary<string, string>> statistics)
        {
            this.statistics = statistics;
        }

        /// <summary>
        /// Sums the size of each mount point as worked out by GetTotalSizeForMountPoint.
        /// </summary>
        public long TotalSize
        {
            get
            {
                return statistics == null
                    ? 0
                    : statistics.Select(m =>
                    {
                        var value = m.Value;

                        return value.GetTotalSizeForMountPoint();
                    }
                    ).Sum();
            }
        }

        /// <summary>
        /// Adds the four item-count keys across every mount point. For example, added "3" and
        /// unchanged "7" on one mount point plus changed "2" on another give 12. A key that is
        /// absent adds nothing, and a value that is not numeric makes long.Parse throw.
        /// </summary>
        public long TotalFiles
        {
            get
            {
                return statistics == null
                    ? 0
                    : statistics.SelectMany(m => m.Value, (m, s) => new { m, s })
                        .Where(e => e.s.Key == "unchangedItemCount"
                                              || e.s.Key == "addedItemCount"
                                              || e.s.Key == "changedItemCount"
                                              || e.s.Key == "metaChangedItemCount").Select(e => long.Parse(e.s.Value)).Sum();
            }
        }

        /// <summary>
        /// Gives the same four-key count as TotalFiles for each mount point separately, so a mount
        /// point with none of the keys maps to 0.
        /// </summary>
        public IDictionary<Guid, long> GetMountPointFileCountLookup()
        {
            if (statistics == null)
                return new Dictionary<Guid, long>();

            return statistics.ToDictionary(kvp => kvp.Key,
                kvp => kvp.Value.Where(
                    s =>
                        s.Key == "unchangedItemCount" || s.Key == "addedItemCount" || s.Key == "changedItemCount" ||
                        s.Key == "metaChangedItemCount").Select(s => long.Parse(s.Value)).Sum());
        }
    }

    public static class MountPointStatisticsExtensions
    {
        public static long GetTotalSizeForMountPoint(this MountTableEntry mountPoint)
        {
            return mountPoint.Statistics.GetTotalSizeForMountPoint();
        }

        /// <summary>
        /// A totalProtectedSize value, when present, replaces the sum. For example, added "10" and
        /// unchanged "5" give 15, but adding totalProtectedSize "20" makes the result 20.
        /// </summary>
        internal static long GetTotalSizeForMountPoint(this Dictionary<string, string> statistics)
        {
            if (statistics.ContainsKey("totalProtectedSize"))
                return statistics["totalProtectedSize"].ToLong();
            return
                statistics.Where(s => s.Key == "totalAddedSize" || s.Key == "totalChangedSize"
                    || s.Key == "totalMetaChangedSize" || s.Key == "totalUnchangedSize").Select(s => long.Parse(s.Value)).Sum();
        }
    }
}
