/*
 * Index entry for a file whose content is identified by a Thumbprint, which also supplies the
 * file's Size, plus an optional 16-byte legacy hash and a local size and CRC. Two on-disk layouts
 * are read and written. In V3 the base fields come first, then a one-byte hash type, the
 * thumbprint, the local size and the CRC. In V2 this class's fields come first and the base fields
 * last. Equality and ordering look only at the thumbprint, so two entries with the same thumbprint
 * compare equal whatever their other fields.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// A logical file has a size and a data hash
    /// </summary>
    public abstract class LogicalFileEntry : BaseFileEntry, IComparable<LogicalFileEntry>, IEquatable<LogicalFileEntry>
    {
        /// <summary>
        /// Also the source of Size; in the V2 layout its last 8 bytes are written as the size field
        /// by SaveSizeToStream.
        /// </summary>
        public Thumbprint Thumbprint { get; set; }

        public long Size
        {
            get { return Thumbprint.Size; }
        }

        public byte[] LegacyDataHash { get; set; }

        public uint LocalCrc { get; set; }

        public long LocalSize { get; set; }

        public override string ToString()
        {
            // Compound thumbprints get a short summary with no base text and no legacy hash.
            if (Thumbprint.IsCompoundHash)
            {
                return String.Format("State: {0}, ItemID: {1}, Thumbprint: {2}", State.GetDescription(), ItemId,
                    Thumbprint.ToShortString());
            }
            String value = base.ToString() + ", Thumbprint=[" + Thumbprint.ToShortString() + "]";
            if (LegacyDataHash != null)
            {
                value = value + ", Legacy hash=" + LegacyDataHash.ToHex();
            }
            return value;
        }

        public override int CompareTo(object obj)
        {
            LogicalFileEntry fileEntry = obj as LogicalFileEntry;
            if (fileEntry == null)
            {
                // Anything that is not a LogicalFileEntry, including null, is ordered by the base
                // class instead.
                return base.CompareTo(obj);
            }
            return CompareTo(fileEntry);
        }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            LogicalFileEntry fileEntry = entry as LogicalFileEntry;
            if (fileEntry == null)
            {
                // A source that is not a LogicalFileEntry copies only the base fields and leaves
                // these unchanged.
                return;
            }
            Thumbprint = fileEntry.Thumbprint;
            LegacyDataHash = fileEntry.LegacyDataHash;
            LocalCrc = fileEntry.LocalCrc;
            LocalSize = fileEntry.LocalSize;
        }

        public override void LoadFromStreamV3(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            base.LoadFromStreamV3(stream, metaEntry, scratchBuffer);
            ThumbprintHash thumbHashType = (ThumbprintHash)stream.ReadUInt8(scratchBuffer);
            // The ChunkSha512Pair marker is followed by a 16-byte legacy hash and then a second
            // block whose first 16 bytes decide how the rest is read.
            if (thumbHashType == ThumbprintHash.ChunkSha512Pair)
            {
                LegacyDataHash = stream.ReadBytes(16);
                byte[] originalBytes = new byte[40];
                stream.ReadBuffer(originalBytes, 0, 16);
                // When both 16-byte blocks match, the legacy hash becomes the thumbprint together
                // with the following Int64, and LegacyDataHash is cleared. Otherwise 24 more bytes
                // fill the 40-byte buffer as a separate thumbprint, and the legacy hash is kept
                // alongside it.
                if (LegacyDataHash.ContentsEquals(0, originalBytes, 0, 16))
                {
                    Thumbprint = new Thumbprint(LegacyDataHash, stream.ReadInt64(scratchBuffer));
                    LegacyDataHash = null;
                }
                else
                {
                    stream.ReadBuffer(originalBytes, 16, 24);
                    Thumbprint = new Thumbprint(originalBytes);
                }
            }
            else
            {
                Thumbprint = Thumbprint.LoadFromStream(stream, thumbHashType);
            }
            // The order, local size then CRC, must match SaveToStreamV3.
            LocalSize = stream.ReadInt64(scratchBuffer);
            LocalCrc = stream.ReadUInt32(scratchBuffer);
        }

        protected internal override void LoadFromStreamV2(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            LocalCrc = stream.ReadUInt32(scratchBuffer);
            Thumbprint = Thumbprint.LoadFromStream(stream, ThumbprintHash.Md5);
            // LocalSize is taken from the thumbprint just loaded rather than read as its own
            // field.
            LocalSize = Thumbprint.Size;
            // Fills bytes 16 to 23 of the thumbprint value, the tail that SaveSizeToStream writes.
            stream.ReadBuffer(Thumbprint.Value, 16, 8);
            base.LoadFromStreamV2(stream, metaEntry, scratchBuffer);
        }

        public override void SaveToStreamV3(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            base.SaveToStreamV3(metaEntry, stream, scratchBuffer);
            // The pair marker and the separate legacy hash are written only when the thumbprint is
            // not in legacy format and the legacy hash is exactly 16 bytes. In the other branch
            // this method writes no hash-type byte itself, although the loader reads one.
            if (!Thumbprint.IsLegacyFormat && LegacyDataHash != null && LegacyDataHash.Length == 16)
            {
                stream.WriteByte((byte)ThumbprintHash.ChunkSha512Pair);
                stream.Write(LegacyDataHash, 0, 16);
                Thumbprint.SaveToStream(stream, false);
            }
            else
            {
                Thumbprint.SaveToStream(stream, true);
            }
            stream.WriteInt64(LocalSize, scratchBuffer);
            stream.WriteUInt32(LocalCrc, scratchBuffer);
        }

        /// <summary>
        /// Writes the last 8 bytes of the thumbprint value. PatchFileEntry overrides this to write
        /// its PatchSize instead.
        /// </summary>
        protected virtual void SaveSizeToStream(Stream stream, byte[] scratchBuffer)
        {
            stream.Write(Thumbprint.Value, Thumbprint.Value.Length - 8, 8);
        }

        public override void SaveToStreamV2(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            stream.WriteUInt32(LocalCrc, scratchBuffer);
            // V2 has room for one 16-byte hash, so a 16-byte legacy hash takes precedence over the
            // thumbprint's first 16 bytes.
            if (LegacyDataHash != null && LegacyDataHash.Length == 16)
            {
                stream.Write(LegacyDataHash, 0, 16);
            }
            else
            {
                stream.Write(Thumbprint.Value, 0, 16);
            }
            stream.WriteInt64(LocalSize, scratchBuffer);
            SaveSizeToStream(stream, scratchBuffer);
            base.SaveToStreamV2(metaEntry, stream, scratchBuffer);
        }

        /// <summary>
        /// Plain files have no pre-patch state; patch entries override this.
        /// </summary>
        public virtual Thumbprint GetPrePatchThumbprint()
        {
            return Thumbprint.Empty;
        }

        public int CompareTo(LogicalFileEntry other)
        {
            return Thumbprint.CompareTo(other.Thumbprint);
        }

        public bool Equals(LogicalFileEntry other)
        {
            return (other != null) && Thumbprint.Equals(other.Thumbprint);
        }
    }
}
