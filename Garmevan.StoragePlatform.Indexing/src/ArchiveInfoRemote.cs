/*
 * Holds a remote archive's date, mount points and per-mount-point statistics, and orders and
 * matches archives. Stub totals are summed from string-valued statistics on each read. Each
 * instance also serves as the comparer for List.Sort or hashed collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Indexing
{
    public class ArchiveInfoRemote : Comparer<ArchiveInfoRemote>, IComparable<ArchiveInfoRemote>, IEqualityComparer<ArchiveInfoRemote>
    {
        public ArchiveInfoRemote()
        {
            // Extension is not serialized, so XML-deserialized instances keep this ".index"
            // default.
            Extension = ".index";
        }

        public DateTime Date { get; set; }

        [XmlIgnore]
        public string Extension { get; set; }

        private List<Guid> mountPoints = null;

        public IEnumerable<Guid> MountPoints
        {
            get { return mountPoints; }
            // ToList copies the incoming sequence, so later changes to the source are not
            // reflected.
            set { mountPoints = value.ToList(); }
        }

        public Dictionary<Guid, Dictionary<string, string>> MountPointStats { get; set; } = null;

        [XmlIgnore]
        public long AllStubSize
        {
            get
            {
                if (MountPointStats == null)
                    return default(long);

                // Sums the values under the exact key "allStubSize" across all mount points; "100"
                // and "250" on two mount points give 350, and an unparsable value throws
                // FormatException.
                return MountPointStats
                    .SelectMany(m => m.Value, (m, s) => new { m, s })
                    .Where(e => e.s.Key == "allStubSize")
                    .Select(e => long.Parse(e.s.Value)).Sum();
            }
        }

        [XmlIgnore]
        public long AllStubCount
        {
            get
            {
                if (MountPointStats == null)
                    return default(long);

                // Same summing as AllStubSize, under the key "allStubCount".
                return MountPointStats
                    .SelectMany(m => m.Value, (m, s) => new { m, s })
                    .Where(e => e.s.Key == "allStubCount")
                    .Select(e => long.Parse(e.s.Value)).Sum();
            }
        }

        public override string ToString()
        {
            return Properties.Resources.archived_on_ + Date;
        }

        #region Comparer<ArchiveInfoRemote>

        public override int Compare(ArchiveInfoRemote x, ArchiveInfoRemote y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // A null argument sorts after any instance.
            if (x == null) return 1;
            if (y == null) return -1;

            var comparison = x.Date.CompareTo(y.Date);
            if (comparison != 0) return comparison;

            // Ties on Date fall back to an ordinal, case-sensitive comparison of Extension.
            comparison = string.Compare(x.Extension, y.Extension, StringComparison.Ordinal);
            return comparison;
        }

        #endregion

        #region IComparable<ArchiveInfoRemote>

        public int CompareTo(ArchiveInfoRemote other)
        {
            return Compare(this, other);
        }

        #endregion

        #region IEqualityComparer<ArchiveInfoRemote>

        public bool Equals(ArchiveInfoRemote x, ArchiveInfoRemote y)
        {
            // Only Date decides equality, so instances that Compare ranks apart by Extension still
            // count as equal here.
            return ReferenceEquals(x, y) || x.Date == y.Date;
        }

        public int GetHashCode(ArchiveInfoRemote obj)
        {
            // The hash is built from Date, matching Equals, so instances that are equal by date
            // hash the same.
            return obj.Date.GetHashCode();
        }

        #endregion        
    }
}
