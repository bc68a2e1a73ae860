/*
 * List of hash byte arrays with two stream formats: a sorted file format (SaveToFile,
 * LoadFromFile) and a signed client format (SaveToClientStream, LoadFromClientStream). Sorting is
 * tracked by reading the base List's private "_version" field through reflection and keeping its
 * value from the last sort or load. Any later change to the list alters that field, so
 * EnsureIsSorted sorts again only when needed. Saving an empty list deletes the file, and loading
 * a missing file gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Indexing
{
    public sealed class HashList : List<byte[]>
    {
        public const int SIGNATURE = 800111100;

        /// <summary>
        /// -1 means unsorted; otherwise it holds the list version recorded when the contents were
        /// last sorted or loaded.
        /// </summary>
        private int sortedVersion = -1;
        private FieldInfo versionField;

        private bool IsSorted
        {
            get { return sortedVersion == GetVersion(); }
            set
            {
                if (value)
                {
                    // Makes sure versionField has been looked up before it is read directly.
                    GetVersion();
                    sortedVersion = (int)versionField.GetValue(this);
                }
                else
                {
                    sortedVersion = -1;
                }
            }
        }

        private int GetVersion()
        {
            if (versionField == null)
                versionField = typeof(List<byte[]>).GetField ("_version", BindingFlags.Instance | BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

            return (int) versionField.GetValue (this);
        }

        public void SaveToClientStream (Stream stream)
        {
            stream.WriteInt32 (SIGNATURE);
            stream.WriteByte (1);

            var buffer = new byte[32];

            foreach (byte[] y in this)
            {
                // Each record is 32 bytes: the first 16 bytes of the hash and then 16 bytes that
                // stay zero, which LoadFromClientStream reads as chunk index 0 and date 0.
                Buffer.BlockCopy (y, 0, buffer, 0, 16);
                stream.Write (buffer);
            }

            buffer.FillWith (0, 0, 16);
            // The end record has a zero hash and chunk index -1, and since -1 has every bit set it
            // reads as negative in either byte order.
            ByteOrderConverter.ToBytes (-1L, buffer, 16);
            stream.Write (buffer);
        }

        public void LoadFromFile (string path)
        {
            Clear();

            if (!File.Exists (path))
                return;

            using (var stream = Storage.ReadUncachedFile (path))
                LoadFromStream (stream);
        }

        private void LoadFromStream (Stream stream)
        {
            Clear();

            byte[] headerBytes = stream.ReadBytes (4);
            byte version = headerBytes[0];
            int length;

            // A leading zero byte marks the older layout: 16-byte hashes, with the four header
            // bytes read as the count itself.
            if (version == 0)
            {
                length = 16;
            }
            else
            {
                // Otherwise byte 1 gives the hash length, and the count's first two bytes are
                // moved to the front of the buffer before its last two are read from the stream.
                length = headerBytes[1];
                headerBytes[0] = headerBytes[2];
                headerBytes[1] = headerBytes[3];
                stream.ReadBuffer (headerBytes, 2, 2);
            }

            // Capacity is set to the stored count, so the loop reads exactly that many hashes.
            Capacity = ByteOrderConverter.ToInt32 (headerBytes, 0);

            for (int index = 0; index < Capacity; ++index)
                Add (stream.ReadBytes (length));

            // Stored lists are written only after sorting, so the loaded order is accepted without
            // sorting again.
            IsSorted = true;
        }

        private void SaveToStream (Stream stream)
        {
            EnsureIsSorted();

            stream.WriteByte (1);
            // The length is written as one byte, taken from the first hash; SaveToFile calls this
            // only when Count is at least 1, so this[0] exists.
            stream.WriteByte ((byte)this[0].Length);
            stream.WriteInt32 (Count);

            foreach (var hash in this)
                stream.Write (hash);
        }

        public void EnsureIsSorted()
        {
            if (Count <= 1 || IsSorted)
                return;

            Sort (ByteArrayComparer.Instance);
            IsSorted = true;
        }

        public void SaveToFile (string path)
        {
            if (Count == 0)
            {
                // An empty list leaves no file, and LoadFromFile turns a missing file back into an
                // empty list.
                Storage.DeleteFile (path, false);
            }
            else
            {
                using (var stream = Storage.CreateFile (path))
                    SaveToStream (stream);
            }
        }

        public void LoadFromClientStream (Stream stream)
        {
            if (stream.ReadInt32() != SIGNATURE)
                throw new Exception (Properties.Resources.Invalid_HashList_signature);

            byte version = stream.ReadUInt8();

            if (version != 1 && version != 2)
                throw new Exception (string.Format (Properties.Resources.Hash_list_version_1_or_2_expected__not_x, version));

            Clear();

            var useCaseBuffer = new byte[8];

            // Each record is 16 hash bytes, an Int64 chunk index and an Int64 Unix time, and
            // version 2 adds 8 more bytes per record; all fields are read even for the end record.
            for (;;)
            {
                byte[] hash = stream.ReadBytes (16);
                long chunkIndex = stream.ReadInt64();
                DateTime date = ((double) stream.ReadInt64()).UnixToDateTime();

                if (version > 1)
                    stream.ReadBuffer (useCaseBuffer);

                // The first negative chunk index ends the list, and that record's hash is not
                // added.
                if (chunkIndex < 0L)
                    break;

                Add (hash);
            }
        }
    }
}
