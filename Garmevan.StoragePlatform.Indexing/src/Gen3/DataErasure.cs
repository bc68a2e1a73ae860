/*
 * Serializes a data erasure as its id and a count of file entries, then, for each entry, a type
 * byte, a start id and, for ranges only, an end id, closed by a marker byte of 3 that loading
 * checks. The stream constructor and Load both read this same format. HashlessFileEntry is a file
 * entry type with no extra fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;
using Garmevan.StoragePlatform.Indexing.Properties;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public class DataErasure : IDataErasure
    {
        public Guid ErasureId { get; private set; }

        public List<FileErasure> Files { get; set; } = new List<FileErasure>();

        public DataErasure()
        { }

        public DataErasure(Guid erasureId)
        {
            ErasureId = erasureId;
        }

        public DataErasure(Stream stream, byte[] scratchBuffer)
        {
            this.LoadFromStream(stream, scratchBuffer);
        }

        public static DataErasure Load(Stream stream, byte[] scratchBuffer)
        {
            var loadedErasure = new DataErasure();
            loadedErasure.LoadFromStream(stream, scratchBuffer);
            return loadedErasure;
        }

        public void SaveToStream(Stream stream, byte[] scratchBuffer)
        {
            stream.WriteGuid(ErasureId, scratchBuffer);
            // The count is written as a uint; a Range entry without an EndId throws partway
            // through, after the earlier entries are already on the stream.
            stream.WriteUInt32((uint)Files.Count);

            foreach (var erasure in Files)
            {
                stream.WriteUInt8((byte)erasure.ErasureType);
                stream.WriteUInt32((uint)erasure.StartId, scratchBuffer);

                if (erasure.ErasureType == FileErasureType.Range)
                {
                    if (!erasure.EndId.HasValue)
                        throw new InvalidDataException($"Range of data erasure with StartId {erasure.StartId} in erasure {ErasureId} does not have an EndId");

                    stream.WriteUInt32((uint)erasure.EndId.Value, scratchBuffer);
                }
            }

            // Write the end marker for validation purposes
            stream.WriteUInt8(3);
        }

        public void LoadFromStream(Stream stream, byte[] scratchBuffer)
        {
            this.ErasureId = stream.ReadGuid(scratchBuffer);
            var numberOfFiles = stream.ReadUInt32(scratchBuffer);

            for (var i = 0; i < numberOfFiles; ++i)
            {
                // The stored type byte only decides whether an end id follows; FileErasure then
                // recomputes its type from whether endId is present.
                var erasureType = (FileErasureType)stream.ReadUInt8(scratchBuffer);
                var startIdErasure = (int)stream.ReadUInt32(scratchBuffer);
                int? endIdErasure = null;

                if (erasureType == FileErasureType.Range)
                {
                    endIdErasure = (int)stream.ReadUInt32(scratchBuffer);
                }

                // Entries are appended to Files, so loading into an instance that already holds
                // entries keeps them.
                this.Files.Add(new FileErasure(startIdErasure, endIdErasure));
            }

            // Any marker other than 3 is treated as a corrupt layout.
            if (stream.ReadUInt8(scratchBuffer) != 3)
            {
                throw new InvalidDataException(Resources.Corrupt_Layout_file);
            }
        }
    }

    public sealed class HashlessFileEntry : BaseFileEntry
    {
        public HashlessFileEntry()
        { }

        public override IndexEntryType EntryType => IndexEntryType.HashlessFile;
    }
}
