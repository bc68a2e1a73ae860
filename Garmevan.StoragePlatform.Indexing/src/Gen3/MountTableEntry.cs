/*
 * Describes one mount: its kind, path elements, the index id it points to, string statistics and,
 * in newer layouts, lists of data erasures and malware scan results. LoadFromStream and
 * SaveToStream use the same field order. layoutVersion decides whether the erasure and malware
 * sections exist, so a reader must use the version the writer used. ErasedFilesFilter turns the
 * erasure lists into a range filter of file ids, and the extension class appends new erasures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public sealed class MountTableEntry
    {
        /// <summary>
        /// Decides which optional sections are read and written; SaveToStream can overwrite it.
        /// </summary>
        internal int layoutVersion;
        /// <summary>
        /// Stays null until the Erasures property first creates it.
        /// </summary>
        internal List<IDataErasure> erasures;
        /// <summary>
        /// Stays null until the MalwareScanResults property first creates it.
        /// </summary>
        private List<IMalwareScanResult> malwareScanResults;
        /// <summary>
        /// Cache for ErasedFilesFilter, built on the first access that finds erasures.
        /// </summary>
        private RangeFilter erasedFilesFilter;

        public MountTableEntry(Guid indexId, MountType mountType, string[] pathElements, int layoutVersion)
        {
            IndexId = indexId;
            MountType = mountType;
            PathElements = pathElements;
            this.layoutVersion = layoutVersion;
        }

        /// <summary>
        /// layoutVersion is assigned before LoadFromStream runs because it decides how much of the
        /// stream this entry reads.
        /// </summary>
        public MountTableEntry(Stream stream, byte[] scratchBuffer, int layoutVersion)
        {
            this.layoutVersion = layoutVersion;
            LoadFromStream(stream, scratchBuffer);
        }

        public MountType MountType { get; private set; }
        public string[] PathElements { get; private set; }
        public Guid IndexId { get; private set; }
        public Dictionary<string, string> Statistics { get; private set; }

        /// <summary>
        /// The list is created on first access, so callers can always add to it and SaveToStream
        /// writes a zero count when there are none.
        /// </summary>
        public List<IDataErasure> Erasures => erasures ?? (erasures = new List<IDataErasure>());

        public List<IMalwareScanResult> MalwareScanResults => malwareScanResults ?? (malwareScanResults = new List<IMalwareScanResult>());

        [XmlIgnore]
        public RangeFilter ErasedFilesFilter
        {
            get
            {
                // Checks the field rather than the property, so an entry with no erasures does not
                // allocate a list just to return null.
                if (erasures == null || erasures.Count == 0)
                {
                    return null;
                }

                // The filter is built once and reused for later reads.
                return erasedFilesFilter ?? (erasedFilesFilter = GetErasedFilesFilter());
            }
        }

        internal void LoadFromStream(Stream stream, byte[] scratchBuffer)
        {
            // The byte maps 0 to Root, 1 to Relative and 2 to Meta, the same codes SaveToStream
            // writes.
            var entryType = stream.ReadUInt8(scratchBuffer);
            switch (entryType)
            {
                case 0: MountType = MountType.Root; break;
                case 1: MountType = MountType.Relative; break;
                case 2: MountType = MountType.Meta; break;
                default: throw new InvalidDataException("Invalid mount entry type: " + entryType);
            }

            // A 16-bit element count, followed by that many short strings.
            PathElements = new string[stream.ReadInt16(scratchBuffer, 0)];
            for (int i = 0; i < PathElements.Length; i++)
            {
                PathElements[i] = stream.ReadShortString(scratchBuffer);
            }

            IndexId = stream.ReadGuid(scratchBuffer);

            var numStats = stream.ReadInt32(scratchBuffer, 0);
            // Keys compare case-insensitively, so keys that differ only in case collapse into the
            // last one read.
            Statistics = new Dictionary<string, string>(numStats, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < numStats; i++)
            {
                var key = stream.ReadShortString(scratchBuffer);
                var val = stream.ReadShortString(scratchBuffer);
                Statistics[key] = val;
            }

            // Older layouts end the entry after the statistics; reading further would consume the
            // next entry's bytes.
            if (layoutVersion < BackupLayout.LAYOUT_VERSION_DATA_ERASURE)
            {
                return;
            }

            // Erasures come before malware scan results, and SaveToStream must keep that order.
            ReadErasures(stream, scratchBuffer);

            if (layoutVersion < BackupLayout.LAYOUT_VERSION_MALWARE_SCAN)
            {
                return;
            }

            ReadMalwareScanResults(stream, scratchBuffer);
        }

        internal void ReadErasures(Stream stream, byte[] scratchBuffer)
        {
            var erasureCount = stream.ReadInt32(scratchBuffer, 0);
            for (int i = 0; i < erasureCount; i++)
            {
                // Appends to any erasures already present rather than replacing them.
                Erasures.Add(new DataErasure(stream, scratchBuffer));
            }
        }

        internal void ReadMalwareScanResults(Stream stream, byte[] scratchBuffer)
        {
            var malwareScanResultCount = stream.ReadInt32(scratchBuffer, 0);
            for (int i = 0; i < malwareScanResultCount; i++)
            {
                MalwareScanResults.Add(new MalwareScanResult(stream, scratchBuffer));
            }
        }

        public void SaveToStream(Stream stream, byte[] scratchBuffer, int? updatedVersion = null)
        {
            switch (MountType)
            {
                case MountType.Root: stream.WriteUInt8(0); break;
                case MountType.Relative: stream.WriteUInt8(1); break;
                case MountType.Meta: stream.WriteUInt8(2); break;
                default: throw new ArgumentOutOfRangeException();
            }

            // The element count is stored as 16 bits to match ReadInt16 in LoadFromStream.
            stream.WriteInt16((short)PathElements.Length, scratchBuffer, 0);
            foreach (var pathElement in PathElements)
            {
                stream.WriteShortString(pathElement, scratchBuffer);
            }

            stream.WriteGuid(IndexId, scratchBuffer);

            // A null Statistics is written as a zero count, so readers still find the field.
            if (Statistics != null)
            {
                stream.WriteInt32(Statistics.Count, scratchBuffer, 0);
                foreach (var stat in Statistics)
                {
                    stream.WriteShortString(stat.Key, scratchBuffer);
                    stream.WriteShortString(stat.Value, scratchBuffer);
                }
            }
            else
            {
                stream.WriteInt32(0, scratchBuffer, 0);
            }

            // Write out erasures if this is a layout with v11 or newer.
            if (updatedVersion != null)
            {
                // The new version stays in the entry, so later saves without updatedVersion keep
                // using it.
                layoutVersion = updatedVersion.Value;
            }

            // Example: an older-layout entry saved with updatedVersion at or above
            // LAYOUT_VERSION_DATA_ERASURE now gets an erasure count, which is zero if there are
            // none.
            if (layoutVersion < BackupLayout.LAYOUT_VERSION_DATA_ERASURE)
            {
                return;
            }

            stream.WriteInt32(Erasures.Count, scratchBuffer, 0);

            foreach (var erasure in Erasures)
            {
                erasure.SaveToStream(stream, scratchBuffer);
            }

            // Write out malware scan results if this is a layout with v12 or newer.
            if (layoutVersion < BackupLayout.LAYOUT_VERSION_MALWARE_SCAN)
            {
                return;
            }

            // Written only when both version thresholds pass, matching the two early returns in
            // LoadFromStream.
            stream.WriteInt32(MalwareScanResults.Count, scratchBuffer, 0);

            foreach (var scanResult in MalwareScanResults)
            {
                scanResult.SaveToStream(stream, scratchBuffer);
            }
        }

        /// <summary>
        /// Builds a fresh filter on every call; only the ErasedFilesFilter property caches one.
        /// Example: files {StartId 5, EndId null} and {StartId 10, EndId 20} add the single id 5
        /// and the range 10 to 20. Passing an erasure's id leaves that erasure's files out; null
        /// excludes nothing.
        /// </summary>
        public RangeFilter GetErasedFilesFilter(Guid? erasureGuidToExclude = null)
        {
            var ranges = new RangeFilter();
            foreach (var erasure in this.Erasures)
            {
                if (erasureGuidToExclude != null)
                {
                    if (erasureGuidToExclude.Value.Equals(erasure.ErasureId))
                    {
                        continue;
                    }
                }
                
                foreach (var file in erasure.Files)
                {
                    if (file.EndId == null)
                    {
                        ranges.AddRange(file.StartId);
                    }
                    else
                    {
                        ranges.AddRange(file.StartId, file.EndId.Value);
                    }
                }
            }

            return ranges;
        }
    }

    public static class MountTableExtensions
    {
        /// <summary>
        /// The new erasure is appended after existing ones, with no check for an erasure that
        /// already uses erasureGuid.
        /// </summary>
        public static void AddErasure(this MountTableEntry mountPoint, Guid erasureGuid, List<FileErasure> files)
        {
            mountPoint.Erasures.Add(new DataErasure(erasureGuid) { Files = files });
        }
    }
}
