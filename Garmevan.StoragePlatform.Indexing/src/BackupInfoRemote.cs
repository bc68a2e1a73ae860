/*
 * Captures a snapshot of a backup's properties from an IBackupInfo into plain settable properties
 * for serialization, and orders and matches such snapshots. Sorting uses Date, then BackupSet,
 * then Extension, while equality and hashing use Date alone. The same instance serves as the
 * comparer for List.Sort or hashed collections. Size and file totals are computed from the copied
 * mount point statistics on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Indexing
{
    public class BackupInfoRemote : Comparer<BackupInfoRemote>, IComparable<BackupInfoRemote>, IEqualityComparer<BackupInfoRemote>
    {
        private const string DATE_FORMAT = "yyyyMMddHHmmss";

        public static readonly Guid DefaultBackupSetGuid = new Guid("00000000-0000-0000-0000-000000000000");
        private static readonly Guid rollUpBackupSetGuid = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");

        public BackupInfoRemote()
        {
            // Extension is not serialized, so XML-deserialized instances keep this ".index"
            // default.
            BackupSet = DefaultBackupSetGuid;
            Extension = ".index";
        }

        public BackupInfoRemote(IBackupInfo backupInfo)
        {
            BackupSet = backupInfo.BackupSet;
            Date = backupInfo.Date;
            Detail = backupInfo.Detail;
            Extension = backupInfo.Extension;
            // This runs after BackupSet is copied: true reassigns DefaultBackupSetGuid and false
            // changes nothing, so BackupSet ends as either the source's value or
            // DefaultBackupSetGuid.
            IsDefaultBackupSet = backupInfo.IsDefaultBackupSet;
            IsOnline = backupInfo.IsOnline;
            IsGen3 = backupInfo.IsGen3;
            IsHsm = backupInfo.IsHsm;
            IsRollup = backupInfo.IsRollup;
            IsTransferPending = backupInfo.IsTransferPending;
            MountPointStats = backupInfo.MountPointStats;
            IsFinalizePending = backupInfo.IsFinalizePending;

            // Mount points are copied only from sources that derive from
            // EntityInfoBase<BackupInfo>; for other IBackupInfo implementations MountPoints stays
            // null.
            var generation3Info = backupInfo as EntityInfoBase<BackupInfo>;
            if (generation3Info != null)
            {
                MountPoints = generation3Info.MountPoints;
            }
        }

        public Guid BackupSet { get; set; }

        public DateTime Date { get; set; }

        [XmlIgnore]
        public string Extension { get; set; }

        /// <summary>
        /// True if this is a Gen3 backup, false otherwise.
        /// </summary>
        [XmlIgnore]
        public bool IsGen3 { get; private set; }

        private List<Guid> mountPoints = null;

        public IEnumerable<Guid> MountPoints
        {
            get { return mountPoints; }
            // ToList copies the incoming sequence, so later changes to the source are not
            // reflected.
            set { mountPoints = value.ToList(); }
        }

        public bool IsDefaultBackupSet
        {
            get
            {
                return BackupSet.Equals(DefaultBackupSetGuid);
            }
            set
            {
                if (value) { BackupSet = DefaultBackupSetGuid; }
            }
        }

        public bool IsRollup { get; set; }

        public bool IsHsm { get; set; }

        public bool IsOnline { get; set; }

        public bool IsTransferPending { get; set; }

        public bool IsFinalizePending { get; set; }

        public string Detail { get; set; }

        public Dictionary<Guid, Dictionary<string, string>> MountPointStats { get; set; }

        public long TotalSize
        {
            // A new MountPointStatistics is built from MountPointStats on every read, so the total
            // follows any replacement of the dictionary.
            get { return new MountPointStatistics(MountPointStats).TotalSize; }
        }

        public long TotalFiles
        {
            get { return new MountPointStatistics(MountPointStats).TotalFiles; }
        }

        public override string ToString()
        {
            // Rollups use a different resource prefix, and both prefixes are followed by the
            // date's default string form.
            if (!IsRollup)
            {
                return Properties.Resources.backed_up_on_ + Date;
            }
            else
            {
                return Properties.Resources.rolled_up_to_ + Date;
            }
        }

        #region Comparer<BackupInfoRemote>

        public override int Compare(BackupInfoRemote x, BackupInfoRemote y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // A null argument sorts after any instance.
            if (x == null) return 1;
            if (y == null) return -1;

            var comparison = x.Date.CompareTo(y.Date);
            if (comparison != 0) return comparison;

            // Ties on Date fall back to BackupSet, then to an ordinal, case-sensitive comparison
            // of Extension.
            comparison = x.BackupSet.CompareTo(y.BackupSet);
            if (comparison != 0) return comparison;

            comparison = string.Compare(x.Extension, y.Extension, StringComparison.Ordinal);
            return comparison;
        }

        #endregion

        #region IComparable<BackupInfoRemote>

        public int CompareTo(BackupInfoRemote other)
        {
            return Compare(this, other);
        }

        #endregion

        #region IEqualityComparer<BackupInfoRemote>

        public bool Equals(BackupInfoRemote x, BackupInfoRemote y)
        {
            // Only Date decides equality, so snapshots that Compare ranks apart by BackupSet or
            // Extension still count as equal here.
            return ReferenceEquals(x, y) || x.Date == y.Date;
        }

        public int GetHashCode(BackupInfoRemote obj)
        {
            // This uses the date hash, which is consistent with the date-based Equals.
            return obj.Date.GetHashCode();
        }

        #endregion        
    }
}
