/*
 * Reads and writes the header of a gen3 index, field by field in the order given in the class
 * summary. LoadFromStream and SaveToStream use the same layout: fixed fields, then three counted
 * lists, then the header's own IndexMap. The map is read last because its key indices point into
 * MapKeys. It also fills CachedMapEntries with any values the map shares under a reference id. On
 * save, null strings and arrays are written as empty ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Header of a gen3 (v8+) index, right after the version. Field order: account, backup date
    /// (Java time), backup set, case flag, comparator, OS, root path, data formats, map keys, backup
    /// sets, then the header's own map.
    /// </summary>
    public class IndexHeader
    {
        public Guid AccountGuid { get; set; }

        public DateTime BackupDate { get; set; }

        public Guid BackupSet { get; set; }

        public bool CaseSensitive { get; set; }

        public string Comparator { get; set; }

        public string OS { get; set; }

        /// <summary>
        /// When set, the paths of the entries are read below this path.
        /// </summary>
        public string RootPath { get; set; }

        public string[] DataFormats { get; set; }

        public IndexMapKey[] MapKeys { get; set; }

        public BackupSetInfo[] BackupSetInfos { get; set; }

        public IndexMap ExtraMap { get; set; }

        /// <summary>
        /// Shared map values met so far while reading, by reference id.
        /// </summary>
        public Dictionary<int, IndexMapEntry> CachedMapEntries { get; } = new Dictionary<int, IndexMapEntry>();

        public void LoadFromStream(Stream stream, byte[] scratchBuffer)
        {
            AccountGuid = stream.ReadGuid(scratchBuffer);
            BackupDate = Dates.JavaToDateTime(stream.ReadInt64(scratchBuffer));
            BackupSet = stream.ReadGuid(scratchBuffer);
            CaseSensitive = stream.ReadUInt8(scratchBuffer) != 0;
            Comparator = stream.ReadShortString(scratchBuffer);
            OS = stream.ReadShortString(scratchBuffer);
            RootPath = stream.ReadShortString(scratchBuffer);

            // The data format and map key counts are signed 16-bit values, so a negative count
            // throws when the array is created.
            DataFormats = new string[stream.ReadInt16(scratchBuffer)];
            for (int i = 0; i < DataFormats.Length; i++)
                DataFormats[i] = stream.ReadShortString(scratchBuffer);

            // These keys must be loaded before ExtraMap, whose entries find their key by its
            // position in this array.
            MapKeys = new IndexMapKey[stream.ReadInt16(scratchBuffer)];
            for (int i = 0; i < MapKeys.Length; i++)
                MapKeys[i] = new IndexMapKey(stream.ReadShortString(scratchBuffer));

            // The backup set count is one unsigned byte, unlike the two 16-bit counts above.
            BackupSetInfos = new BackupSetInfo[stream.ReadUInt8(scratchBuffer)];
            for (int i = 0; i < BackupSetInfos.Length; i++)
            {
                // The locals keep the stream order of index, id, then description, which differs
                // from the constructor's argument order.
                var index = stream.ReadUInt8(scratchBuffer);
                var id = stream.ReadGuid(scratchBuffer);
                BackupSetInfos[i] = new BackupSetInfo(id, index, stream.ReadShortString(scratchBuffer));
            }

            // Clearing drops the shared values from an earlier load, so a reference in this map
            // resolves only against values shared earlier in the same map.
            CachedMapEntries.Clear();
            ExtraMap = new IndexMap();
            ExtraMap.LoadFromStream(stream, MapKeys, CachedMapEntries, scratchBuffer);
        }

        public void SaveToStream(Stream stream, byte[] scratchBuffer)
        {
            stream.WriteGuid(AccountGuid, scratchBuffer);
            stream.WriteInt64(BackupDate.ToJava(), scratchBuffer);
            stream.WriteGuid(BackupSet, scratchBuffer);
            stream.WriteUInt8((byte)(CaseSensitive ? 1 : 0), scratchBuffer);
            stream.WriteShortString(Comparator ?? "", scratchBuffer);
            stream.WriteShortString(OS ?? "", scratchBuffer);
            stream.WriteShortString(RootPath ?? "", scratchBuffer);

            // A null array is written as a zero count, so a later load yields an empty array
            // rather than null.
            var dataFormats = DataFormats ?? new string[0];
            stream.WriteInt16((short)dataFormats.Length, scratchBuffer);
            foreach (var dataFormat in dataFormats)
                stream.WriteShortString(dataFormat, scratchBuffer);

            var mapKeys = MapKeys ?? new IndexMapKey[0];
            stream.WriteInt16((short)mapKeys.Length, scratchBuffer);
            foreach (var mapKey in mapKeys)
                stream.WriteShortString(mapKey.Name, scratchBuffer);

            var backupSets = BackupSetInfos ?? new BackupSetInfo[0];
            // The count is cast to one byte, so only up to 255 sets are written with a matching
            // count.
            stream.WriteUInt8((byte)backupSets.Length, scratchBuffer);
            foreach (var backupSet in backupSets)
            {
                stream.WriteUInt8(backupSet.Index, scratchBuffer);
                stream.WriteGuid(backupSet.Id, scratchBuffer);
                stream.WriteShortString(backupSet.Description ?? "", scratchBuffer);
            }

            // With no cache and references disallowed, every value of the header's map is written
            // inline under kind 0. Loading still accepts the shared and reference kinds.
            int refId = 0;
            IndexMap.SaveToStream(ExtraMap, stream, scratchBuffer, null, ref refId, false);
        }
    }
}
