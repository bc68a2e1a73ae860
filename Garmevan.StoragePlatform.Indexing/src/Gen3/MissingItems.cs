/*
 * Keeps a list of integers in a small binary file: a 64-bit signature, a 32-bit version that must
 * be 1, then one 32-bit value per item until the end of the stream. The path constructor loads the
 * file if it exists. Save(Stream) sorts the list and writes it with duplicates dropped. The static
 * Items reads the same format lazily without building a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using EX = Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public sealed class MissingItems : List<int>
    {
        /// <summary>
        /// The file must start with these eight bytes; Load and Items reject anything else.
        /// </summary>
        public const long SIGNATURE = 0x41354D490D0A1A0A;
        /// <summary>
        /// Load and Items accept only version 1, so this default is the version Save writes.
        /// </summary>
        private int version = 1;

        /// <summary>
        /// Only sets a capacity hint and the list starts empty; Path has a private setter and stays
        /// null here, so only Save(Stream) works on an instance made this way.
        /// </summary>
        public MissingItems(int items)
        {
            Capacity = items;
        }

        public MissingItems(string path)
        {
            Path = path;
            // A missing file is not an error: the list stays empty and Path is kept, so Save()
            // later creates the file there.
            if (File.Exists(path))
            {
                using (var stream = EX.ReadFile(path, FileShare.ReadWrite))
                {
                    Load(stream);
                }
            }
        }

        public string Path { get; private set; }

        public int Version
        {
            get => version;
            private set => version = value;
        }

        public void Load(Stream stream)
        {
            // Rewinds first, so the stream must be seekable and is always read from its start.
            stream.Position = 0;

            var readSignature = stream.ReadInt64();
            if (readSignature != SIGNATURE)
            {
                throw new InvalidDataException(
                    string.Format($"Invalid backup layout signature: {readSignature:x8}"));
            }

            var version = stream.ReadInt32();
            if (version != 1)
            {
                throw new InvalidDataException(string.Format($"Invalid backup layout version: {version}"));
            }

            Version = version;

            // Every remaining four bytes become one value, appended to whatever the list already
            // holds.
            while (stream.Position < stream.Length)
            {
                Add(stream.ReadInt32());
            }
        }

        public void Save()
        {
            if (Path.IsNullOrEmpty())
            {
                throw new InvalidDataException("MissingItems Path has not been set");
            }

            using (var stream = EX.CreateFile(Path))
            {
                Save(stream);
            }
        }

        public void Save(Stream stream)
        {
            // Sorting is needed for the duplicate check below, and it leaves this list sorted
            // afterwards.
            Sort();
            stream.Position = 0;
            stream.WriteInt64(SIGNATURE);
            stream.WriteInt32(Version);
            // Example: for [7, 3, 7] the sorted list is [3, 7, 7], so 3 and 7 are each written
            // once.
            var last = int.MinValue;
            foreach (var blockIndex in this)
            {
                //Remove duplicates
                if (blockIndex > last)
                {
                    stream.WriteInt32(blockIndex);
                }

                last = blockIndex;
            }
        }

        /// <summary>
        /// As an iterator, this opens the file only when enumeration starts and closes it when
        /// enumeration ends or is disposed; a missing file yields nothing.
        /// </summary>
        public static IEnumerable<int> Items(string path)
        {
            if (!File.Exists(path))
            {
                yield break;
            }

            using (var stream = EX.ReadFile(path, FileShare.ReadWrite))
            {
                var readSignature = stream.ReadInt64();
                if (readSignature != SIGNATURE)
                {
                    throw new InvalidDataException(
                        string.Format($"Invalid backup layout signature: {readSignature:x8}"));
                }

                var version = stream.ReadInt32();
                if (version != 1)
                {
                    throw new InvalidDataException(string.Format($"Invalid backup layout version: {version}"));
                }

                while (stream.Position < stream.Length)
                {
                    yield return stream.ReadInt32();
                }
            }
        }
    }
}
