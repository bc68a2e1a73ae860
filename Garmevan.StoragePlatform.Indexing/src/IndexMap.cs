using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// The named values (metadata) attached to a gen3 index entry, listing or header. On the stream:
    /// a 16-bit count, then per value its 16-bit key index, a kind byte (0 inline, 1 inline and
    /// shared under a reference id, 2 a reference to a value shared before), the 32-bit reference
    /// id for kinds 1 and 2, and the 32-bit length and bytes for kinds 0 and 1.
    /// </summary>
    public class IndexMap : List<IndexMapEntry>
    {
        private const byte INLINE = 0;
        private const byte SHARED = 1;
        private const byte REFERENCE = 2;

        public void LoadFromStream(Stream stream, IList<IndexMapKey> mapKeys, Dictionary<int, IndexMapEntry> cachedMapEntries, byte[] scratchBuffer)
        {
            int count = stream.ReadUInt16(scratchBuffer);
            for (int i = 0; i < count; i++)
            {
                int keyIndex = stream.ReadUInt16(scratchBuffer);
                if (mapKeys == null || keyIndex >= mapKeys.Count)
                    throw new InvalidDataException("Invalid index map key: " + keyIndex);

                byte kind = stream.ReadUInt8(scratchBuffer);
                switch (kind)
                {
                    case INLINE:
                        Add(new IndexMapEntry(mapKeys, keyIndex) { Data = ReadData(stream, scratchBuffer) });
                        break;
                    case SHARED:
                    {
                        int refId = stream.ReadInt32(scratchBuffer);
                        var entry = new IndexMapEntry(mapKeys, keyIndex) { Data = ReadData(stream, scratchBuffer) };
                        cachedMapEntries[refId] = entry;
                        Add(entry);
                        break;
                    }
                    case REFERENCE:
                    {
                        int refId = stream.ReadInt32(scratchBuffer);
                        if (!cachedMapEntries.TryGetValue(refId, out var shared))
                            throw new InvalidDataException("Unknown index map reference: " + refId);
                        Add(new IndexMapEntry(mapKeys, keyIndex) { Data = shared.Data, readReferenceIndex = refId });
                        break;
                    }
                    default:
                        throw new InvalidDataException("Invalid index map entry kind: " + kind);
                }
            }
        }

        public static void SkipInStream(Stream stream, byte[] scratchBuffer)
        {
            int count = stream.ReadUInt16(scratchBuffer);
            for (int i = 0; i < count; i++)
            {
                stream.ReadUInt16(scratchBuffer);
                byte kind = stream.ReadUInt8(scratchBuffer);
                if (kind != INLINE)
                    stream.ReadInt32(scratchBuffer);
                if (kind != REFERENCE)
                    stream.Skip(stream.ReadInt32(scratchBuffer));
            }
        }

        /// <summary>
        /// A null map is written as an empty one. Shared values are written in full the first time
        /// and as references afterwards, unless allowReferences is false.
        /// </summary>
        public static void SaveToStream(IndexMap map, Stream stream, byte[] scratchBuffer, IndexMapEntryCache cachedEntries, ref int refId, bool allowReferences = true)
        {
            int count = map?.Count ?? 0;
            stream.WriteUInt16((ushort)count, scratchBuffer);
            for (int i = 0; i < count; i++)
            {
                var entry = map[i];
                stream.WriteUInt16((ushort)entry.KeyIndex, scratchBuffer);

                var shared = entry.Shared;
                if (shared == null || !allowReferences)
                {
                    stream.WriteUInt8(INLINE, scratchBuffer);
                    WriteData(stream, entry, scratchBuffer);
                }
                else if (shared.RefId == 0)
                {
                    shared.RefId = ++refId;
                    stream.WriteUInt8(SHARED, scratchBuffer);
                    stream.WriteInt32(shared.RefId, scratchBuffer);
                    WriteData(stream, entry, scratchBuffer);
                }
                else
                {
                    stream.WriteUInt8(REFERENCE, scratchBuffer);
                    stream.WriteInt32(shared.RefId, scratchBuffer);
                }
            }
        }

        /// <summary>
        /// The entries hold their own copies of the data, not pooled buffers, so nothing goes back
        /// to the pool; the values are released.
        /// </summary>
        public void ReturnPooledBuffers()
        {
            Clear();
        }

        private static byte[] ReadData(Stream stream, byte[] scratchBuffer)
        {
            int length = stream.ReadInt32(scratchBuffer);
            if (length < 0)
                throw new InvalidDataException("Invalid index map value length: " + length);
            return stream.ReadBytes(length);
        }

        private static void WriteData(Stream stream, IndexMapEntry entry, byte[] scratchBuffer)
        {
            int length = entry.Data == null ? 0 : entry.DataLength;
            stream.WriteInt32(length, scratchBuffer);
            if (length > 0)
                stream.Write(entry.Data, 0, length);
        }
    }

    /// <summary>
    /// One named value of an <see cref="IndexMap"/>.
    /// </summary>
    public class IndexMapEntry
    {
        private byte[] data;

        public IndexMapEntry(IList<IndexMapKey> mapKeys, int keyIndex)
        {
            KeyIndex = keyIndex;
            Key = mapKeys[keyIndex];
        }

        /// <summary>
        /// Takes a copy of the gen2 extra data. A shared value is looked up in (or added to) the
        /// cache, so equal values are stored once and referenced afterwards.
        /// </summary>
        public IndexMapEntry(IList<IndexMapKey> mapKeys, int keyIndex, ExtraData extraData, IndexMapEntryCache cachedEntries = null, bool shared = false)
            : this(mapKeys, keyIndex)
        {
            if (shared && cachedEntries != null && cachedEntries.TryGetCachedEntry(extraData, out var cached))
            {
                Shared = cached;
                Data = cached.Data;
                return;
            }

            var copy = new byte[extraData.DataLength];
            if (extraData.DataLength > 0)
                Buffer.BlockCopy(extraData.Data, 0, copy, 0, extraData.DataLength);
            Data = copy;

            if (shared)
            {
                Shared = this;
                if (cachedEntries != null)
                {
                    var key = new ExtraData { Type = extraData.Type, Attributes = extraData.Attributes, DataLength = copy.Length };
                    key.SetData(copy, false);
                    cachedEntries.AddEntry(key, this);
                }
            }
        }

        public IndexMapKey Key { get; }

        public int KeyIndex { get; }

        public byte[] Data
        {
            get { return data; }
            set
            {
                data = value;
                DataLength = value?.Length ?? 0;
            }
        }

        public int DataLength { get; set; }

        /// <summary>
        /// True when the value is a reference to a value shared by another entry (read as one, or
        /// to be written as one).
        /// </summary>
        public bool IsReferenceEntry => readReferenceIndex != 0 || (Shared != null && Shared != this);

        /// <summary>
        /// The reference id of the shared value this entry refers to; 0 for a value of its own.
        /// </summary>
        public int ReferenceIndex => readReferenceIndex != 0 ? readReferenceIndex : (IsReferenceEntry ? Shared.RefId : 0);

        internal int readReferenceIndex;

        /// <summary>
        /// The entry that holds the reference id of a shared value, or null for a value of its own.
        /// </summary>
        internal IndexMapEntry Shared { get; private set; }

        internal int RefId { get; set; }
    }

    /// <summary>
    /// The name of a value in an <see cref="IndexMap"/>; an index header lists the keys its maps use.
    /// </summary>
    public class IndexMapKey
    {
        public IndexMapKey(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// True for a key whose equal values are stored once and referenced afterwards (the
        /// security descriptor).
        /// </summary>
        public bool Deduplicate => Name == "WIN32_SECURITY_DESCRIPTOR";

        public override string ToString() => Name;
    }

    public static class KnownIndexMapKeys
    {
        public static readonly IndexMapKey Win32FileBasicInfo = new IndexMapKey("WIN32_FILE_BASIC_INFO");

        public static readonly IndexMapKey Win32SecurityDescriptor = new IndexMapKey("WIN32_SECURITY_DESCRIPTOR");

        public static readonly IndexMapKey LastModifiedResolution = new IndexMapKey("LAST_MODIFIED_RESOLUTION");
    }
}
