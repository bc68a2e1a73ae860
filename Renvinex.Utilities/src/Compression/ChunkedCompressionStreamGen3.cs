/*
 * Writes a Gen3 chunked stream through the IDiffWriter calls: the constructor writes the header at
 * once with a new random 32-byte target key, Write and WriteNewData turn bytes into chunks, and
 * WriteOldDataMarker records lengths of parent data. uncompressedOutputOffset tracks the output
 * position passed with each chunk and advances after it. Each data or parent-data chunk's info is
 * also written to the optional index stream. Dispose writes the footer unless an error chunk was
 * written and always zeroes the stored key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression.LZ4;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    public class ChunkedCompressionStreamGen3 : ChunkedBaseStreamGen3, IDiffWriter
    {
        private readonly Stream chunkIndexStream;
        private readonly byte[] encryptionKey;
        private readonly List<byte[]> targetKeyList;
        private long uncompressedOutputOffset;
        private bool isErrorChunkWritten;

        public ChunkedCompressionStreamGen3(Stream innerStream, byte[] encryptionKey, Stream chunkIndexStream = null, bool leaveInnerStreamOpen = false, bool useHighCompression = false)
            : base(innerStream, leaveInnerStreamOpen, useHighCompression)
        {
            isErrorChunkWritten = false;

            // The stream and key are checked before anything is written; the header then goes out
            // immediately, so even a stream that receives no data has one.
            VerifyStreamIsWritable();

            HasOwnBuffer = false;

            CryptoUtils.ValidateKey(encryptionKey);

            // This stored array is the one Dispose zeroes.
            this.encryptionKey = encryptionKey.Range(0);

            this.chunkIndexStream = chunkIndexStream;

            // One random 32-byte key; chunks are written against index 0 of this list.
            targetKeyList = new List<byte[]>(1) { new byte[32].FillWithRandomData() };

            WriteHeader(innerStream, targetKeyList, this.encryptionKey, chunkIndexStream);
        }

        public override bool CanRead
        {
            get { return false; }
        }


        public override bool CanWrite
        {
            get { return true; }
        }


        public override bool CanSeek
        {
            get { return false; }
        }

        // IDiffWriter
        public void WriteOldDataMarker(long length)
        {
            while (length > 0)
            {
                // Each marker chunk covers at most 1073741824 bytes so the size fits an int:
                // 3000000000 becomes 1073741824, 1073741824 and 852516352. A length of zero or
                // less writes nothing.
                int clampedLength = (int)Math.Min(1073741824L, length);
                int chunkInfoLength = StoreChunkInfo(TempBuffer, 0, ParentDataChunkSignature, clampedLength, 0);
                // The chunk info sits at the start of TempBuffer and the encrypted part is placed
                // right after it, so one Write sends both.
                int encryptedLength = EncryptChunkDataNoKeyId(
                                uncompressedOutputOffset,
                                TempBuffer, 0, chunkInfoLength,
                                targetKeyList, 0, null, 0, 0,
                                TempBuffer, chunkInfoLength);

                Stream outputStream = VerifyStreamIsOpen();
                outputStream.Write(TempBuffer, 0, chunkInfoLength + encryptedLength);
                // Only the chunk info, not the encrypted part, goes to the index stream.
                chunkIndexStream?.Write(TempBuffer, 0, chunkInfoLength);

                uncompressedOutputOffset += clampedLength;
                length -= clampedLength;
            }
        }

        // IDiffWriter
        public void WriteNewData(byte[] buffer, int offset, int count)
        {
            // The current offset is passed before it advances, so each chunk starts where the
            // previous one ended.
            WriteChunk(buffer, offset, count, uncompressedOutputOffset, targetKeyList, VerifyStreamIsOpen(), chunkIndexStream);
            uncompressedOutputOffset += count;
        }

        // Write any data to be patched in via WriteNewData()
        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteNewData(buffer, offset, count);
        }

        public void WriteHeartbeat()
        {
            Stream outputStream = VerifyStreamIsOpen();
            // A chunk info with the empty signature and zero size and no data, flushed so it is
            // pushed out at once.
            int chunkInfoLength = StoreChunkInfo(TempBuffer, 0, EmptyChunkSignature, 0, 0);
            outputStream.Write(TempBuffer, 0, chunkInfoLength);
            outputStream.Flush();
        }

        public void WriteErrorChunk()
        {
            // Set before writing, so Dispose skips the footer even if this write throws.
            isErrorChunkWritten = true;
            Stream outputStream = VerifyStreamIsOpen();
            int chunkInfoLength = StoreChunkInfo(TempBuffer, 0, ErrorChunkSignature, 0, 0);
            outputStream.Write(TempBuffer, 0, chunkInfoLength);
            outputStream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // A null TempBuffer means the stream was already disposed, so no second footer is
                // written.
                if (TempBuffer != null) // not already disposed
                {
                    Stream outputStream = InnerStream;
                    if (outputStream != null)
                    {
                        if (!isErrorChunkWritten)
                        {
                            WriteFooter(outputStream, chunkIndexStream);
                        }
                    }
                }
            }
            finally
            {
                // Runs even if writing the footer fails.
                encryptionKey.FillWithZeroes();

                base.Dispose(disposing);
            }
        }
    }
}
