/*
 * Travels alongside an IndexEntry during streaming loads and saves. It carries the caller's Need
 * flags in, and carries the decoded path, legacy ExtraData, metadata bytes and extra map out. The
 * path is either a string assigned directly or is built on each read from Parents plus EntryName.
 * Accessors look up known key names in ExtraMap and return raw bytes or a decoded value, or null
 * when the map or key is absent. ConvertLegacyExtraDataToIndexMap rebuilds Gen2 ExtraData as map
 * entries, using the key list from the header.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing
{
    public class IndexMetaEntry
    {
        public MetaEntryType EntryType { get; internal set; }

        /// <summary>
        /// Loaders compare this with Index.INDEX_VERSION_CHANGETIME and INDEX_VERSION_V1 to choose
        /// which fields are present.
        /// </summary>
        public byte Version { get; internal set; }


        public IndexEntry Entry { get; set; }


        public bool NeedPathHash { get; set; }

        public bool NeedPathData { get; set; }

        /// <summary>
        /// The name or relative file path of the entry.  For file/folder entries in either v8 or v2 indexes,
        /// this is the entry name.  For all other situations, it is the full path relative to the index.
        /// </summary>
        /// <remarks>When parent data is present, the path is built from the parent directory names followed by the entry name.</remarks>
        public string PathData
        {
            get
            {
                // Builds a path only when no string has been assigned and Parents is set. The
                // result is not stored, so each get rebuilds it.
                if (pathData == null && Parents != null)
                {
                    int capacity = 0;

                    foreach (var parent in Parents)
                    {
                        // Counts each parent name plus one separator.
                        capacity += parent.Item2.Length + 1;
                    }

                    if (EntryName != null)
                    {
                        capacity += EntryName.Length;
                    }

                    // For example, an empty Parents list with no EntryName returns an empty
                    // string.
                    if (capacity == 0)
                    {
                        return string.Empty;
                    }

                    var sb = new StringBuilder(capacity);

                    // For example, parents "a" and "b" with entry "c" give "a/b/c" when the
                    // separator is '/'.
                    foreach (var parent in Parents)
                    {
                        sb.Append(parent.Item2);
                        sb.Append(Path.DirectorySeparatorChar);
                    }

                    if (EntryName != null)
                    {
                        sb.Append(EntryName);
                    }
                    else if (sb.Length > 0)
                    {
                        // With no entry name, the trailing separator is removed, so "a/b/" becomes
                        // "a/b".
                        sb.Length--;
                    }

                    return sb.ToString();
                }
                else
                {
                    return pathData;
                }
            }

            set { pathData = value; }
        }

        public byte[] SecurityDescriptor
        {
            get
            {
                // SingleOrDefault throws InvalidOperationException when the map holds two entries
                // with this name; the accessors that use FirstOrDefault take the first match
                // instead.
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "WIN32_SECURITY_DESCRIPTOR");

                return mapEntry?.Data;
            }
        }

        public long? HardLinkId
        {
            get
            {
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "WIN32_HARD_LINK_ID");

                // Decodes the first 8 bytes with BitConverter, which uses the machine's byte
                // order.
                return mapEntry == null ? null : BitConverter.ToInt64(mapEntry.Data, 0);
            }
        }

        public WindowsFileBasicInfo GetWindowsFileBasicInfo()
        {
            // Reads three little-endian int64 file times (modified, accessed, created), skips a
            // fourth, then reads an int32 of attributes. This is the same layout that
            // ConvertLegacyExtraDataToIndexMap writes.
            var binary = ExtraMap?.SingleOrDefault(e => e.Key.Name == "WIN32_FILE_BASIC_INFO")?.Data;

            if (binary != null)
            {
                var reader = new BinaryReader(new MemoryStream(binary));

                var lastModifiedUtc = reader.ReadInt64().WindowsFileTimeToDateTimeSafe();
                var lastAccessedUtc = reader.ReadInt64().WindowsFileTimeToDateTimeSafe();
                var createdUtc = reader.ReadInt64().WindowsFileTimeToDateTimeSafe();
                reader.ReadInt64(); // last changed time
                var attrs = (System.IO.FileAttributes)reader.ReadInt32();

                return new WindowsFileBasicInfo(lastModifiedUtc, lastAccessedUtc, createdUtc, attrs);
            }

            return null;
        }

        public byte[] ExtendedAttributeData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "WIN32_EA_DATA");

                return mapEntry?.Data;
            }
        }

        public byte[] ReparsePointData
        {
            get
            {
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "WIN32_REPARSE_POINT");

                return mapEntry?.Data;
            }
        }

        public byte[] ObjectIdData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "WIN32_OBJECT_ID");

                return mapEntry?.Data;
            }
        }

        public byte[] UnixFifoData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "UNIX_FIFO_INFO");

                return mapEntry?.Data;
            }
        }

        public byte[] UnixHardLinkData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "UNIX_HARDLINK_INFO");

                return mapEntry?.Data;
            }
        }

        public byte[] UnixSymLinkData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "UNIX_SYMLINK_INFO");

                return mapEntry?.Data;
            }
        }

        public byte[] UnixSecurityData
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "UNIX_SECURITY_INFO");

                return mapEntry?.Data;
            }
        }

        public byte[] UnixDeviceData
        {
            get
            {
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "UNIX_DEVICE_INFO");

                return mapEntry?.Data;
            }
        }

        public int? LinuxAttributes
        {
            get
            {
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "LINUX_ATTR_INFO");

                // Decodes the first 4 bytes in the machine's byte order.
                return mapEntry == null ? null : BitConverter.ToInt32(mapEntry.Data, 0);
            }
        }

        public byte[] LinuxExtendedAttributes
        {
            get
            {
                var mapEntry = ExtraMap?.FirstOrDefault(e => e.Key.Name == "LINUX_XATTR_INFO");

                return mapEntry?.Data;
            }
        }

        public byte[] LinuxSwapFileData
        {
            get
            {
                var mapEntry = ExtraMap?.SingleOrDefault(e => e.Key.Name == "LINUX_SWAPFILE_INFO");

                return mapEntry?.Data;
            }
        }

        /// <summary>
        /// Each Item2 is a directory name that PathData joins, in list order, ahead of EntryName.
        /// </summary>
        public List<Tuple<DirectoryEntry, string>> Parents { get; internal set; }

        public string EntryName { get; set; }


        public bool NeedExtraData { get; set; }


        public IndexMap ExtraMap { get; internal set; }


        public ExtraData ExtraData { get; set; }

        /// <summary>
        /// Optional meta data attached to the entry.  This block generally follows an entry after the payload,
        /// in order to support more metadata than the Gen2 ExtraData could provide.
        /// </summary>
        public byte[] MetaData { get; set; }

        public BackupSetInfo[] AllBackupSets { get; internal set; }

        /// <summary>
        /// Supplies MapKeys and CachedMapEntries to ReadOrSkipExtraMap, so it must be set before a
        /// parse when NeedExtraData is true.
        /// </summary>
        public IndexHeader Header { get; internal set; }

        /// <summary>
        /// The offset in the index stream where this index entry began.
        /// </summary>
        /// <remarks>
        /// This allows <see cref="IndexWriter"/> to rollback cleanly in case of
        /// error, so it can then correctly converted the entry appropriately.
        /// </remarks>
        public long StartOffset { get; internal set; }

        // cache of path data for streaming
        private string pathData;

        // don't bother with custom SafeFileStream chunk stuff here,
        // we're going to be skipping at least some of the time.
        public void ReadOrSkipExtraMap(Stream stream, byte[] scratchBuffer)
        {
            // Either branch consumes the whole map, keeping the stream aligned. Skipping also
            // leaves ExtraMap null, so every map accessor then returns null.
            if (NeedExtraData)
            {
                ExtraMap = new IndexMap();
                ExtraMap.LoadFromStream(stream, Header.MapKeys, Header.CachedMapEntries, scratchBuffer);
            }
            else
            {
                ExtraMap = null;
                IndexMap.SkipInStream(stream, scratchBuffer);
            }
        }

        public static IndexMap ConvertLegacyExtraDataToIndexMap(
            ExtraData extraData,
            DateTime? lastModified,
            IList<IndexMapKey> mapKeys,
            IndexMapEntryCache cachedEntries)
        {
            // Null input gives a null map, not an empty one.
            if (extraData == null)
                return null;

            int sdIndex = -1, timesIndex = -1;

            // Finds the first key matching each name and stops once both are found; an index stays
            // -1 when its key is absent.
            for (int i = 0; i < mapKeys.Count; i++)
            {
                IndexMapKey key = mapKeys[i];

                if (sdIndex < 0 && Comparison.SameText(key.Name, KnownIndexMapKeys.Win32SecurityDescriptor.Name))
                    sdIndex = i;
                else if (timesIndex < 0 && Comparison.SameText(key.Name, KnownIndexMapKeys.Win32FileBasicInfo.Name))
                    timesIndex = i;

                if (sdIndex > -1 && timesIndex > -1)
                    break;
            }

            var map = new IndexMap();

            switch (extraData.Type)
            {
                case ExtraDataType.WindowsPath:

                    // A Windows path with data becomes a security-descriptor entry, but only if
                    // that key exists.
                    if (sdIndex >= 0 && extraData.DataLength > 0 && extraData.Data != null)
                        map.Add(new IndexMapEntry(mapKeys, sdIndex, extraData, cachedEntries, true));

                    break;

                case ExtraDataType.UnixPath:
                    // gen3 doesn't support unix paths as standalone files, they're merged with the entry
                    // no op
                    break;
            }

            // Added whenever the times key exists, whatever the ExtraData type. All four time
            // slots receive the same value, and a null lastModified writes 0.
            if (timesIndex >= 0)
            {
                long fileTime = lastModified?.ToFileTimeUtc() ?? 0;
                // The block is 40 bytes: four 8-byte times, 4 bytes of attributes at offset 32,
                // and 4 trailing zero bytes.
                var value = new byte[40];
                ByteOrderConverter.ToBytes(fileTime, ByteOrder.LittleEndian, value, 0);
                ByteOrderConverter.ToBytes(fileTime, ByteOrder.LittleEndian, value, 8);
                ByteOrderConverter.ToBytes(fileTime, ByteOrder.LittleEndian, value, 16);
                ByteOrderConverter.ToBytes(fileTime, ByteOrder.LittleEndian, value, 24);
                ByteOrderConverter.ToBytes(extraData.Attributes, ByteOrder.LittleEndian, value, 32); // Attributes

                var mapEntry = new IndexMapEntry(mapKeys, timesIndex)
                {
                    Data = value,
                    DataLength = value.Length
                };

                map.Add(mapEntry);
            }

            // The map is returned even when empty, for example when neither key is present.
            return map;
        }
    }
}
