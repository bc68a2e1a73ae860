/*
 * Tracks one stored instance keyed by its thumbprint, with committed and pending reference counts,
 * local size and CRC, volume id and an optional pre-patch thumbprint. Attributes is a flag set
 * with two kinds of bits. The format and patch bits are derived from the two thumbprints and are
 * rebuilt whenever either thumbprint is set. The small-file, on-disk and searched bits are
 * preserved across that rebuild. Setting VolumeId or PresentOnDisk changes the on-disk bit.
 * Equality, hashing and ordering use only the thumbprint.
 */
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
	public sealed class InstanceEntry : Comparer<InstanceEntry>, IComparable<InstanceEntry>, IEqualityComparer<InstanceEntry>
    {
        private Thumbprint prePatchThumbprint;
        private Thumbprint thumbprint;
        private long volumeId;

        private InstanceEntry() { }

        /// <summary>
        /// Derives attributes from the thumbprints alone, starting from Unknown, so no on-disk or
        /// small-file bit is set here even when volumeId is positive.
        /// </summary>
        internal InstanceEntry(Thumbprint thumbprint, Thumbprint prePatchThumbprint, int referenceCount, int pendingReferenceCount, long localSize, uint localCrc, long volumeId)
            : this(GetAttributesForThumbprints(InstanceEntryAttributes.Unknown, thumbprint, prePatchThumbprint),
                  thumbprint, prePatchThumbprint, referenceCount, pendingReferenceCount, localSize, localCrc, volumeId)
        { }

        /// <summary>
        /// Writes the fields directly rather than through the property setters, so the given
        /// attributes are kept exactly as passed and are not recomputed or adjusted for volumeId.
        /// </summary>
        internal InstanceEntry(InstanceEntryAttributes attributes, Thumbprint thumbprint, Thumbprint prePatchThumbprint, int referenceCount, int pendingReferenceCount, long localSize, uint localCrc, long volumeId)
        {
            this.thumbprint = thumbprint;
            this.prePatchThumbprint = prePatchThumbprint;
            this.volumeId = volumeId;

            Attributes = attributes;
            ReferenceCount = referenceCount;
            PendingReferenceCount = pendingReferenceCount;
            LocalSize = localSize;
            LocalCrc = localCrc;
        }

        /// <summary>
        /// Shared comparer instance built with the private constructor; its own fields stay at
        /// their defaults, and it is used only through its compare and equality methods.
        /// </summary>
        public static readonly InstanceEntry Comparer = new InstanceEntry();

        #region Public members

        public InstanceEntryAttributes Attributes { get; set; }

        public Thumbprint Thumbprint
        {
            get => thumbprint;
            set
            {
                thumbprint = value;
                RefreshAttributes();
            }
        }

        public long VolumeId
        {
            get => volumeId;
            set
            {
                volumeId = value;

                // A zero or negative value leaves the on-disk bit as it was; only PresentOnDisk =
                // false clears it.
                if (value > 0)
                {
                    PresentOnDisk = true;
                }
            }
        }

        public uint LocalCrc { get; set; }

        public long LocalSize { get; set; }

        public int ReferenceCount { get; set; }

        public int PendingReferenceCount { get; set; }

        public int TotalReferenceCount => ReferenceCount + PendingReferenceCount;

        public Thumbprint PrePatchThumbprint
        {
            get => prePatchThumbprint;
            set
            {
                prePatchThumbprint = value;
                RefreshAttributes();
            }
        }

        public bool PresentOnDisk
        {
            get => ((Attributes & InstanceEntryAttributes.OnDisk) != 0);
            set
            {
                if (value)
                {
                    Attributes |= InstanceEntryAttributes.OnDisk;
                }
                else
                {
                    // Going off disk also resets the backing volumeId to 0 and drops the
                    // small-file bit, because a small file's volume id is its offset and means
                    // nothing once the data is gone.
                    Attributes &= ~InstanceEntryAttributes.OnDisk;
                    volumeId = 0;
                    IsSmallFile = false;
                }
            }
        }

        public bool Searched
        {
            get => ((Attributes & InstanceEntryAttributes.Searched) != 0);
            set
            {
                if (value)
                {
                    Attributes |= InstanceEntryAttributes.Searched;
                }
                else
                {
                    Attributes &= ~InstanceEntryAttributes.Searched;
                }
            }
        }

        #endregion Public members

        #region Comparing, internal members

        internal bool IsPatch => (Attributes & InstanceEntryAttributes.IsPatch) != 0;

        internal bool IsSmallFile
        {
            get => ((Attributes & InstanceEntryAttributes.IsSmallFile) != 0);
            set
            {
                if (value)
                {
                    Attributes |= InstanceEntryAttributes.IsSmallFile;
                }
                else
                {
                    Attributes &= ~InstanceEntryAttributes.IsSmallFile;
                }
            }
        }

        /// <summary>
        /// These three members dereference the entries with no null check, unlike Compare below.
        /// </summary>
        public int CompareTo(InstanceEntry other) => Thumbprint.CompareTo(other.Thumbprint);

        public bool Equals(InstanceEntry x, InstanceEntry y) => x.Thumbprint.Equals(y.Thumbprint);

        public int GetHashCode(InstanceEntry obj) => obj.Thumbprint.GetHashCode();

        internal void RefreshAttributes()
        {
            lock (this)
            {
                // These bits describe storage state rather than the thumbprints, so they survive
                // the rebuild. For example, OnDisk|IsPatch becomes just OnDisk after the pre-patch
                // thumbprint is set to one with a null value.
                const InstanceEntryAttributes ImmovableFlags = (InstanceEntryAttributes.IsSmallFile | InstanceEntryAttributes.OnDisk | InstanceEntryAttributes.Searched);
                var immovableAttributes = Attributes & ImmovableFlags;

                Attributes = GetAttributesForThumbprints(immovableAttributes, Thumbprint, PrePatchThumbprint);
            }
        }

        /// <summary>
        /// Adds format and patch bits to the given attributes. A thumbprint's legacy check runs
        /// only when its Value is non-null. The pre-patch legacy bit is set only after IsPatch.
        /// </summary>
        private static InstanceEntryAttributes GetAttributesForThumbprints(InstanceEntryAttributes attributes,
            Thumbprint thumb, Thumbprint prePatchThumb)
        {
            //if we have thumbprint and it is legacy
            if (thumb.Value != null && thumb.IsLegacyFormat)
            {
                attributes |= InstanceEntryAttributes.ThumbprintIsOldFormat;
            }
            //we have no pre patch thumbprint
            if (prePatchThumb.Value == null)
            {
                // Without a pre-patch value, neither IsPatch nor the pre-patch format bit is
                // added.
                return attributes;
            }
            //we have a pre-patch hash
            attributes |= InstanceEntryAttributes.IsPatch;
            //if pre-patch hash legacy
            if (prePatchThumb.IsLegacyFormat)
            {
                attributes |= InstanceEntryAttributes.PrePatchThumbprintIsOldFormat;
            }
            return attributes;
        }

        #endregion Comparing, internal members

        public override string ToString()
        {
            var builder = new StringBuilder(512);

            // Produces, for example, "5 [3+2] x (...)" for 3 committed and 2 pending references.
            builder.Append(TotalReferenceCount.ToInvariantString());
            builder.Append(" [");
            builder.Append(ReferenceCount.ToInvariantString());
            builder.Append('+');
            builder.Append(PendingReferenceCount.ToInvariantString());
            builder.Append("] x (");
            builder.Append(this.thumbprint.ToShortString(true));
            builder.Append(')');
            builder.Append(", DataLength = ");
            builder.Append(LocalSize.ToInvariantString());
            if (IsSmallFile)
            {
                builder.Append(", small file offset = ");
                builder.Append(VolumeId.ToInvariantString());
            }
            if (!PresentOnDisk)
            {
                builder.Append(", Not Present on Disk");
            }
            if (PrePatchThumbprint.Value != null)
            {
                builder.Append(", Pre-Patch = ");
                builder.Append(PrePatchThumbprint.ToShortString(true));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Null entries sort after non-null ones: a null x against a non-null y returns 1, and two
        /// nulls are equal.
        /// </summary>
        public override int Compare(InstanceEntry x, InstanceEntry y)
        {
            if (x == null)
                return (y == null) ? 0 : 1;
            return (y == null) ? -1 : x.Thumbprint.CompareTo(y.Thumbprint);
        }
    }
}
