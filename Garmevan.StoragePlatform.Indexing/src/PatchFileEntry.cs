/*
 * Physical file entry produced by patching, which carries the thumbprint of the file before the
 * patch as well as its own. PatchSize takes the base entry's Size as loaded, before the trailing 8
 * bytes of each layout overwrite the end of the thumbprint value. Equality and ordering use the
 * base thumbprint first and the pre-patch thumbprint second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    public sealed class PatchFileEntry : PhysicalFileEntry, IEquatable<PatchFileEntry>, IComparable<PatchFileEntry>, IComparer<PatchFileEntry>
    {
        public Thumbprint PrePatchThumbprint { get; set; }

        public long PatchSize { get; private set; }

        public override IndexEntryType EntryType
        {
            get { return IndexEntryType.PatchFile; }
        }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            PatchFileEntry patchFileEntry = entry as PatchFileEntry;
            if (patchFileEntry == null)
            {
                return;
            }
            // Both patch fields are copied only when the source is also a PatchFileEntry.
            PrePatchThumbprint = patchFileEntry.PrePatchThumbprint;
            PatchSize = patchFileEntry.PatchSize;
        }

        public override void LoadFromStreamV3(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            base.LoadFromStreamV3(stream, metaEntry, scratchBuffer);
            // Size is captured as PatchSize here because the read below replaces the tail of
            // Thumbprint.Value.
            PatchSize = Size;
            ThumbprintHash patchHashType = (ThumbprintHash)stream.ReadUInt8(scratchBuffer);
            PrePatchThumbprint = Thumbprint.LoadFromStream(stream, patchHashType);
            // Overwrites the last 8 bytes of the thumbprint value, which the V3 save fills with
            // Size.
            stream.ReadBuffer(Thumbprint.Value, Thumbprint.Value.Length - 8, 8);
        }

        protected internal override void LoadFromStreamV2(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            base.LoadFromStreamV2(stream, metaEntry, scratchBuffer);
            PatchSize = Size;
            // The V2 pre-patch hash is always read as MD5, passing -1L as the size argument.
            PrePatchThumbprint = Thumbprint.LoadFromStream(stream, ThumbprintHash.Md5, -1L);
            stream.ReadBuffer(Thumbprint.Value, Thumbprint.Value.Length - 8, 8);
        }

        public override void SaveToStreamV3(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            // The pre-patch thumbprint and the Int64 size follow all the base fields, matching the
            // order LoadFromStreamV3 reads them.
            base.SaveToStreamV3(metaEntry, stream, scratchBuffer);
            PrePatchThumbprint.SaveToStream(stream, true);
            stream.WriteInt64(Size, scratchBuffer);
        }

        protected override void SaveSizeToStream(Stream stream, byte[] scratchBuffer)
        {
                // Used from LogicalFileEntry.SaveToStreamV2, so in V2 PatchSize takes the place of
                // the thumbprint's tail bytes.
                stream.WriteInt64(PatchSize, scratchBuffer);
        }

        public override void SaveToStreamV2(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            base.SaveToStreamV2(metaEntry, stream, scratchBuffer);
            // V2 keeps only the first 16 bytes of the pre-patch thumbprint.
            stream.Write(PrePatchThumbprint.Value, 0, 16);
            stream.WriteInt64(Size);
        }

        public override string ToString()
        {
            return String.Format("{0}, Pre-Patch Thumbprint=[{1}]", base.ToString(), PrePatchThumbprint.ToShortString());
        }

        public override Thumbprint GetPrePatchThumbprint()
        {
            return PrePatchThumbprint;
        }

        public bool Equals(PatchFileEntry other)
        {
            // base.Equals here resolves to the LogicalFileEntry overload, which compares
            // thumbprints.
            return other != null && PrePatchThumbprint.Equals(other.PrePatchThumbprint) && base.Equals(other);
        }

        public int CompareTo(PatchFileEntry other)
        {
            // Entries with equal thumbprints are then ordered by pre-patch thumbprint.
            int comparison = base.CompareTo(other);
            if (comparison == 0)
            {
                comparison = PrePatchThumbprint.CompareTo(other.PrePatchThumbprint);
            }
            return comparison;
        }

        public int Compare(PatchFileEntry x, PatchFileEntry y)
        {
            return x.CompareTo(y);
        }
    }
}
