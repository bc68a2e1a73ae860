/*
 * Holds one index entry's identity and timing (path hash, modified and changed times as raw longs,
 * state, backup-set membership) and reads or writes it in the V2, V3 and V8 layouts. Each load
 * method also fills a companion IndexMetaEntry, whose Need flags decide whether the path, hash,
 * extra data and metadata are kept or only read past. Skipped bytes are still consumed, so the
 * stream stays aligned for the next entry. The legacy V2 and V3 layouts store the time divided by
 * 1000, so loads multiply by 1000 and saves divide by 1000. Ordering and equality depend on
 * PathHash alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    public abstract class IndexEntry : IComparable, IComparable<IndexEntry>, IComparer<IndexEntry>, IEquatable<IndexEntry>
    {
        /// <summary>
        /// Sort and equality key. V8 loads never set it, and V3 loads set it only when NeedPathHash
        /// is true, so it can stay null or keep an older value.
        /// </summary>
        public byte[] PathHash { get; set; }

        /// <summary>
        /// Raw value behind LastModified, converted through Dates.JavaToDateTime and Dates.ToJava.
        /// V2 and V3 round-trip it through a divide by 1000.
        /// </summary>
        private long LastModifiedJava { get; set; }

        private long LastChangedJava { get; set; }

        public IndexEntryState State { get; set; }

        public bool HasPayload
        {
            get
            {
                // True only for Changed, Added, AddedMetaError and ChangedMetaError; every other
                // state reports no payload.
                switch (State)
                {
                    case IndexEntryState.Changed:
                    case IndexEntryState.Added:
                    case IndexEntryState.AddedMetaError:
                    case IndexEntryState.ChangedMetaError:
                        return true;
                        
                    default:
                        return false;
                }
            }
        }

        public DateTime LastModified
        {
            get { return Dates.JavaToDateTime(LastModifiedJava); }
            set { LastModifiedJava = Dates.ToJava(value); }
        }

        public DateTime LastModifiedSafe
        {
            get
            {
                // Both bounds are exclusive: a raw value equal to Dates.MinAddDate or
                // Dates.MaxAddDate, or beyond them, yields the time for raw 0 instead of a
                // conversion.
                if (LastModifiedJava <= Dates.MinAddDate || LastModifiedJava >= Dates.MaxAddDate)
                    return Dates.JavaToDateTime(0);

                return Dates.JavaToDateTime(LastModifiedJava);
            }
        }

        public DateTime LastChanged
        {
            get { return Dates.JavaToDateTime(LastChangedJava); }
            set { LastChangedJava = Dates.ToJava(value); }
        }

        public DateTime LastChangedSafe
        {
            get
            {
                // Same bounds check as LastModifiedSafe, applied to the change time.
                if (LastChangedJava <= Dates.MinAddDate || LastChangedJava >= Dates.MaxAddDate)
                    return Dates.JavaToDateTime(0);

                return Dates.JavaToDateTime(LastChangedJava);
            }
        }

        public abstract IndexEntryType EntryType { get; }

        // index into the BackupSetInfo list of all backup sets in the index. once we know how many backup sets
        // there are in total (CountBits in the v3 index header), this should be redundant.
        // Used for indexes which are still converting from gen2 to gen3.
        private byte BackupSetIndex { get; set; }

        // bitset of what backup sets this entity exists in, assuming BackupSetIndex is the first set.
        public long BackupSetBitSet { get; private set; }

        /// <summary>
        /// Tests bit 0 only. For example, a bitset of 5 (binary 101) is in the default set, while 6
        /// (binary 110) is not.
        /// </summary>
        public bool InDefaultBackupSet => (BackupSetBitSet & 1) != 0;

        /// <summary>
        /// Read and written only by the V3 layout.
        /// </summary>
        private long FileId { get; set; }

        /// <summary>
        /// Null, or any object that is not an IndexEntry, throws ArgumentException; otherwise the
        /// call goes to the typed CompareTo.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            var otherEntry = obj as IndexEntry;

            if (otherEntry == null)
                throw new ArgumentException("obj is not of type " + GetType().Name, "obj");

            return CompareTo(otherEntry);
        }

        public int Compare(IndexEntry x, IndexEntry y)
        {
            // Calls through x, so x must not be null.
            return x.CompareTo(y);
        }

        public override string ToString()
        {
            return PathHash == null
                       ? $"Type = {EntryType}, PathHash = <null>"
                       : $"Type = {EntryType}, PathHash = {PathHash.ToHex()}";
        }

        /// <summary>
        /// Copies the PathHash array reference, not its bytes, so the source and the copy share one
        /// hash array.
        /// </summary>
        internal virtual void AssignFrom(IndexEntry entry)
        {
            BackupSetIndex = entry.BackupSetIndex;
            BackupSetBitSet = entry.BackupSetBitSet;
            PathHash = entry.PathHash;
            LastModifiedJava = entry.LastModifiedJava;
            LastChangedJava = entry.LastChangedJava;
            State = entry.State;
        }

        public T CloneTo<T>() where T : IndexEntry, new()
        {
            // The target type comes from the caller, so an entry can be cloned into a different
            // subclass; only the fields AssignFrom copies carry over.
            var entry = new T();
            entry.AssignFrom(this);
            return entry;
        }

        /// <summary>
        /// V8 layout: an optional change time, the modification time, an int16 name length, the
        /// UTF-8 name, one state byte, then the extra map. No hash or set bits are stored.
        /// </summary>
        public virtual void LoadFromStreamV8(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            // A v8+ index stores no set bits per entry: it is the index of the one backup set its
            // header lists first, so every entry is in that set, as for Gen2.
            BackupSetBitSet = 1; // 0x01, bit at position 0 = default set
            // The change time is present only from INDEX_VERSION_CHANGETIME onward, and it comes
            // before the modification time.
            if (metaEntry.Version >= Index.INDEX_VERSION_CHANGETIME)
                LastChangedJava = stream.ReadInt64(scratchBuffer, 0);
                
            LastModifiedJava = stream.ReadInt64(scratchBuffer, 0);

            short pathLen = stream.ReadInt16(scratchBuffer, 0);

            // A zero length is allowed and gives an empty name.
            if (pathLen < 0)
                throw new InvalidDataException("Invalid entry name length: " + pathLen);

            EnsureCapacity(ref scratchBuffer, pathLen);
            stream.ReadBuffer(scratchBuffer, 0, pathLen);

            // The name goes to EntryName rather than PathData, so the full path is later built
            // from Parents.
            metaEntry.EntryName = metaEntry.NeedPathData
                                      ? System.Text.Encoding.UTF8.GetString(scratchBuffer, 0, pathLen)
                                      : null;

            State = (IndexEntryState)stream.ReadUInt8(scratchBuffer);
            // NeedExtraData decides whether the map is parsed or skipped; the stream ends up past
            // the map in both cases.
            metaEntry.ReadOrSkipExtraMap(stream, scratchBuffer);
        }

        /// <summary>
        /// V3 layout: set index byte, int64 bitset, int64 time, int64 file id, hash type byte, hash
        /// bytes, then uint16-prefixed path, legacy extra data and metadata. An unknown hash type
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public virtual void LoadFromStreamV3(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            BackupSetIndex = stream.ReadUInt8(scratchBuffer); // 0x00
            BackupSetBitSet = stream.ReadInt64(scratchBuffer, 0); // 0x01, bit at position 0 = default set
            // For example, a stored 1500 becomes 1500000 here.
            LastModifiedJava = stream.ReadInt64(scratchBuffer, 0) * 1000; // in the format for legacy indexes.
            FileId = stream.ReadInt64(scratchBuffer, 0); // In Unix this will contain the Inode Number. In Windows its the file ID.
            byte hashType = stream.ReadUInt8(scratchBuffer);

            // The hash cases fall through to Empty to read the shared tail. Only the hash length
            // differs: 16 bytes for MD5, 32 for SHA-256.
            switch ((ThumbprintHash)hashType)
            {
                case ThumbprintHash.Md5:

                    if (metaEntry.NeedPathHash)
                    {
                        // When the hash is not needed, its bytes are read into scratch only to
                        // move past them.
                        PathHash = stream.ReadBytes(16);
                    }
                    else
                        stream.ReadBuffer(scratchBuffer, 0, 16);

                    goto case ThumbprintHash.Empty;
                    
                case ThumbprintHash.Sha256:

                    if (metaEntry.NeedPathHash)
                    {
                        PathHash = stream.ReadBytes(32);
                    }
                    else
                        stream.ReadBuffer(scratchBuffer, 0, 32);

                    goto case ThumbprintHash.Empty;

                // No hash bytes follow, so PathHash is left unchanged.
                case ThumbprintHash.Empty:
                    ushort nLen = stream.ReadUInt16(scratchBuffer, 0);

                    EnsureCapacity(ref scratchBuffer, nLen);
                    stream.ReadBuffer(scratchBuffer, 0, nLen);

                    metaEntry.PathData = metaEntry.NeedPathData
                                             ? System.Text.Encoding.UTF8.GetString(scratchBuffer, 0, nLen)
                                             : null;

                    ushort legacyExtraDataLen = stream.ReadUInt16(scratchBuffer, 0);

                    EnsureCapacity(ref scratchBuffer, legacyExtraDataLen);

                    // The metadata length is read right after ExtraData.LoadFromStream, so that
                    // call must leave the stream at the end of the legacy block.
                    if (metaEntry.NeedExtraData)
                    {
                        ExtraData.LoadFromStream(stream, legacyExtraDataLen, metaEntry, scratchBuffer);

                        ushort metaDataLen = stream.ReadUInt16(scratchBuffer, 0);

                        // A metadata length of 0 gives null rather than an empty array.
                        metaEntry.MetaData = metaDataLen > 0 ? stream.ReadBytes(metaDataLen) : null;
                    }
                    else
                    {
                        // Clears both outputs, then reads past the legacy block and the metadata
                        // so the next entry starts at the right offset.
                        metaEntry.ExtraData = null;
                        metaEntry.MetaData = null;

                        if (legacyExtraDataLen > 0)
                            stream.ReadBuffer(scratchBuffer, 0, legacyExtraDataLen);

                        ushort metaDataLen = stream.ReadUInt16(scratchBuffer, 0);

                        EnsureCapacity(ref scratchBuffer, metaDataLen);

                        if (metaDataLen > 0)
                            stream.ReadBuffer(scratchBuffer, 0, metaDataLen);
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// V2 layout: int64 time, extra-data length (1 byte when Version is INDEX_VERSION_V1,
        /// otherwise 2), uint16 path length, path bytes, then extra-data bytes. Every entry goes to
        /// the default set.
        /// </summary>
        protected internal virtual void LoadFromStreamV2(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            BackupSetBitSet = 1; // 0x01, bit at position 0 = default set
            LastModifiedJava = stream.ReadInt64(scratchBuffer, 0) * 1000; // in the format for legacy indexes.

            var extraDataLen = metaEntry.Version == Index.INDEX_VERSION_V1
                                   ? stream.ReadUInt8(scratchBuffer)
                                   : stream.ReadUInt16(scratchBuffer, 0);

            ushort nLen = stream.ReadUInt16(scratchBuffer, 0);

            // Sized for the path and the extra data together so both reads fit. For example, 10 +
            // 6 gives at least 16 bytes.
            if (scratchBuffer == null || scratchBuffer.Length < nLen + extraDataLen)
                Array.Resize(ref scratchBuffer, nLen + extraDataLen);

            stream.ReadBuffer(scratchBuffer, 0, nLen);

            metaEntry.PathData = metaEntry.NeedPathData
                                     ? System.Text.Encoding.UTF8.GetString(scratchBuffer, 0, nLen)
                                     : null;

            if (metaEntry.NeedExtraData)
            {
                ExtraData.LoadFromStream(stream, extraDataLen, metaEntry, scratchBuffer);
            }
            else
            {
                metaEntry.ExtraData = null;
                // This skip reads extraDataLen bytes whether or not the count is 0.
                stream.ReadBuffer(scratchBuffer, 0, extraDataLen);
            }
        }

        /// <summary>
        /// Writes fields in the order LoadFromStreamV3 reads them. The hash is always tagged MD5
        /// and written as the first 16 bytes of PathHash, so PathHash needs at least 16 bytes.
        /// </summary>
        public virtual void SaveToStreamV3(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            stream.WriteByte(BackupSetIndex); // 0x00
            stream.WriteInt64(BackupSetBitSet, scratchBuffer); // 0x01, bit at position 0 = default set
            stream.WriteInt64(LastModifiedJava / 1000, scratchBuffer); // in the format for legacy indexes.

            stream.WriteInt64(FileId, scratchBuffer); // In Unix this will contain the Inode Number. In Windows its the file ID.

            stream.WriteByte((byte)ThumbprintHash.Md5); // Always MD5 for gen3 indexes.
            stream.Write(PathHash, 0, 16);

            // Encodes straight into scratchBuffer at offset 2, leaving room for the length prefix.
            // The scratch buffer must hold 2 plus the encoded size; a 3-byte path, for example,
            // needs 5 bytes.
            var pathByteLen = !string.IsNullOrEmpty(metaEntry.PathData)
                                  ? System.Text.Encoding.UTF8.GetBytes(metaEntry.PathData, 0, metaEntry.PathData.Length,
                                                                       scratchBuffer, 2)
                                  : 0;

            // Filling the first two bytes lets one Write emit both the prefix and the path.
            ByteOrderConverter.ToBytes((ushort)pathByteLen, scratchBuffer, 0);

            stream.Write(scratchBuffer, 0, 2 + pathByteLen);


            // The extra block is a type byte, a little-endian int32 of attributes, then the data.
            // The prefix is TotalLength, and nothing follows it when the value is 0.
            var extraDataLen = metaEntry.ExtraData?.TotalLength ?? 0;

            stream.WriteUInt16((ushort)extraDataLen, scratchBuffer);

            if (metaEntry.ExtraData != null && extraDataLen > 0)
            {
                stream.WriteByte(metaEntry.ExtraData.Type);
                stream.WriteInt32(metaEntry.ExtraData.Attributes, ByteOrder.LittleEndian, scratchBuffer);

                if (metaEntry.ExtraData.DataLength > 0)
                    stream.Write(metaEntry.ExtraData.Data, 0, metaEntry.ExtraData.DataLength);
            }

            // Length-prefixed metadata, matching the final read in LoadFromStreamV3.
            var metaDataLen = metaEntry.MetaData.SafeLength();

            stream.WriteUInt16((ushort)metaDataLen, scratchBuffer);

            if (metaDataLen > 0)
                stream.Write(metaEntry.MetaData, 0, metaDataLen);
        }

        /// <summary>
        /// Always writes the extra-data length as two bytes, the form the V2 reader expects for
        /// versions other than INDEX_VERSION_V1. Both lengths come before the path, as the reader
        /// needs.
        /// </summary>
        public virtual void SaveToStreamV2(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            stream.WriteInt64(LastModifiedJava / 1000);

            var extraDataLen = metaEntry.ExtraData?.TotalLength ?? 0;

            // The path is encoded into its own array here, so no scratch space is needed for it.
            var pathBytes = !string.IsNullOrEmpty(metaEntry.PathData)
                                ? Conversion.ToUtf8(metaEntry.PathData)
                                : null;

            var pathLen = pathBytes?.Length ?? 0;

            stream.WriteUInt16((ushort)extraDataLen, scratchBuffer);

            stream.WriteUInt16((ushort)pathLen, scratchBuffer);
            if (pathLen > 0 && pathBytes != null)
                stream.Write(pathBytes, 0, pathLen);

            if (metaEntry.ExtraData != null && extraDataLen > 0)
            {
                stream.WriteByte(metaEntry.ExtraData.Type);
                stream.WriteInt32(metaEntry.ExtraData.Attributes, ByteOrder.LittleEndian, scratchBuffer);

                if (metaEntry.ExtraData.DataLength > 0)
                    stream.Write(metaEntry.ExtraData.Data, 0, metaEntry.ExtraData.DataLength);
            }
        }

        public int CompareTo(IndexEntry other)
        {
            // Times, state and type play no part, so two entries with equal hashes sort as equal.
            return PathHash.CompareTo(other.PathHash);
        }

        private static void EnsureCapacity(ref byte[] buffer, int length)
        {
            // Array.Resize puts a new array into the calling method's own variable. For example, a
            // 256-byte scratch and a 300-byte name give a 300-byte array for the rest of that
            // load, while the array the outer caller passed in stays at 256 bytes.
            if (buffer == null || buffer.Length < length)
                Array.Resize(ref buffer, length);
        }

        public bool Equals(IndexEntry other)
        {
            // Compares hash contents, consistent with CompareTo.
            return PathHash.ContentsEquals(other.PathHash);
        }
    }
}
