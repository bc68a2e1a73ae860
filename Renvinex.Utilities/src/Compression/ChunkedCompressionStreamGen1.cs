/*
 * Buffers written bytes into fixed-size chunks, compresses each with LZ4 or Zlib (optionally
 * AES-encrypting the result), and writes them to the inner stream between a versioned header and
 * footer, adding each written chunk's info to a ChunkIndex. The first write settles the mode: with
 * one thread, chunks are compressed and written inline on the caller's thread; otherwise a
 * long-running task writes the header, compresses queued chunks across several threads, writes
 * them one at a time and ends with the footer. Parent chunks are queued without data and record
 * ranges to be taken from a parent stream. Close hands on the last partial chunk, waits for the
 * worker, ensures the footer is written and zeroes both keys.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Compression.LZ4;

namespace Renvinex.Utilities.Compression
{
    public class ChunkedCompressionStreamGen1 : WrapperStream
    {
        /// <summary>
        /// Byte count of the Int32 signature that follows each chunk's size fields; version 1 and 2
        /// records include it in the compressed size they store.
        /// </summary>
        const int SIGNATURE_SIZE = 4;

        /// <summary>
        /// Bounded at 64 pending chunks, so Add on the writing thread blocks once the worker falls
        /// that far behind.
        /// </summary>
        readonly BlockingCollection<Chunk> chunks = new BlockingCollection<Chunk>(64);
        readonly ChunkIndex index;

        Task backgroundWorker;
        int bytesInBuffer;
        int chunkSize;
        byte[] encryptionKey;
        byte[] encryptionKeyForChunks;
        bool headerWritten;
        /// <summary>
        /// Uncompressed offset at which the currently buffered chunk starts; each new chunk records
        /// it as its UncompressedOffset.
        /// </summary>
        long lastUncompressedOffset;
        bool singleThreaded;
        byte[] tempBuffer;
        /// <summary>
        /// Largest chunk end offset written so far; versions 1 and 2 store it in the footer.
        /// </summary>
        long uncompressedLength;
        long uncompressedOffset;
        byte version;
        int writeTimeout;

        public ChunkedCompressionStreamGen1(Stream innerStream, bool leaveInnerStreamOpen = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            this.version = 1;

            this.HasOwnBuffer = true;
            this.CancellationToken = CancellationToken.None;
            // With -1, Close's Task.Wait has no time limit.
            this.writeTimeout = -1;

            this.ChunkSize = 65536;
            this.PreferredFormat = CompressionFormat.Lz4;

            this.index = new ChunkIndex();
        }

        public int ChunkSize
        {
            get
            {
                return this.chunkSize;
            }

            set
            {
                // A change is refused only while a partial chunk is buffered; once a flush resets
                // bytesInBuffer to zero the size may change again.
                if (this.chunkSize != value)
                {
                    if (this.bytesInBuffer > 0)
                    {
                        throw new InvalidOperationException("Cannot change chunk size once data has been written");
                    }

                    this.chunkSize = value;
                }
            }
        }

        public ChunkIndex ChunkIndex
        {
            get
            {
                return this.index;
            }
        }

        public byte Version
        {
            get
            {
                return version;
            }

            set
            {
                // Setting the same version again after the header is allowed; only a different
                // value is refused.
                if (headerWritten && this.version != value)
                {
                    throw new InvalidOperationException("The version cannot be modified after the header has been written");
                }

                // Accepted range is 1 up to the highest version the Gen3 decompression stream
                // handles.
                if (value < 1 || ChunkedDecompressionStreamGen3.MaxChunkedCompressionVersion < value)
                {
                    throw new InvalidDataException($"Unsupported chunked compression stream version: {value}");
                }

                this.version = value;
            }
        }

        public byte[] EncryptionKey
        {
            get
            {
                return this.encryptionKey;
            }

            set
            {
                this.encryptionKey = value?.ToAesKey(256);

                // The chunk key defaults to this same array, so Close may zero one array through
                // both fields; a later EncryptionKeyForChunks set replaces it, but a later
                // EncryptionKey set leaves it alone.
                if (this.encryptionKeyForChunks == null)
                {
                    this.encryptionKeyForChunks = this.encryptionKey;
                }
            }
        }

        public byte[] EncryptionKeyForChunks
        {
            get
            {
                return this.encryptionKeyForChunks;
            }

            set
            {
                this.encryptionKeyForChunks = value?.ToAesKey(256);
            }
        }

        /// <summary>
        /// Zero or negative values count relative to the processor count; see GetActualThreadCount.
        /// </summary>
        public int ThreadCount { get; set; }

        /// <summary>
        /// When set, WriteHeader and WriteFooter write nothing, though the version is still raised
        /// to 3 for encrypted formats.
        /// </summary>
        public bool NoHeaderOrFooter { get; set; }

        public CompressionFormat PreferredFormat { get; set; }

        public bool ParentMayBeRequired { get; set; }

        public override bool CanTimeout
        {
            get { return true; }
        }

        public override int WriteTimeout
        {
            get
            {
                return this.writeTimeout;
            }

            set
            {
                this.writeTimeout = value;
            }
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

        /// <summary>
        /// Counts uncompressed bytes accepted so far, including buffered and parent bytes, not
        /// bytes written to the inner stream.
        /// </summary>
        public override long Length
        {
            get
            {
                return this.uncompressedOffset;
            }
        }

        public override long Position
        {
            get
            {
                return this.uncompressedOffset;
            }

            set
            {
                // Buffered bytes are recorded at lastUncompressedOffset when flushed, so setting
                // this also moves where any still-buffered bytes are recorded.
                this.uncompressedOffset = value;
                this.lastUncompressedOffset = value;
            }
        }

        public CancellationToken CancellationToken { get; set; }

        public override void Flush()
        {
            // Only hands on the partial chunk; in parallel mode it may not yet have reached the
            // inner stream, and the inner stream is not flushed.
            this.FlushTempBuffer();
        }

        /// <summary>
        /// Example with chunkSize 65536 and an empty buffer, count 150000: 65536 bytes are copied,
        /// the next pass flushes them, 65536 more are copied and flushed, and the last 18928 stay
        /// buffered.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.EnsureWriteInitialised();

            while (count > 0)
            {
                int bufferSpace = this.chunkSize - this.bytesInBuffer;

                if (bufferSpace == 0)
                {
                    this.FlushTempBuffer();
                    bufferSpace = this.chunkSize - this.bytesInBuffer;
                }

                // A flush hands the buffer on and clears tempBuffer, so a fresh pooled buffer is
                // taken before copying.
                if (this.tempBuffer == null)
                {
                    this.tempBuffer = GCUtils.BufferManager.TakeBuffer(this.chunkSize);
                }

                int amount = Math.Min(bufferSpace, count);

                Buffer.BlockCopy(buffer, offset, this.tempBuffer, this.bytesInBuffer, amount);

                this.bytesInBuffer += amount;
                this.uncompressedOffset += amount;

                offset += amount;
                count -= amount;
            }

            // A buffer filled exactly is flushed now rather than on the next call, so a complete
            // chunk doesn't wait for further input.
            if (this.bytesInBuffer == this.chunkSize)
            {
                this.FlushTempBuffer();
            }
        }

        /// <summary>
        /// Records bytesFromParent bytes at the current position as a chunk without data. Pending
        /// bytes are flushed first so this chunk follows them in order, and the position then
        /// advances as if the bytes had been written.
        /// </summary>
        public void WriteParentChunk(int bytesFromParent)
        {
            if (bytesFromParent == 0)
            {
                return;
            }

            this.EnsureWriteInitialised();

            this.FlushTempBuffer();

            var chunk = new Chunk
            {
                Info = new ChunkInfo
                {
                    UncompressedOffset = this.lastUncompressedOffset,
                    UncompressedSize = bytesFromParent,
                    Format = CompressionFormat.Parent
                }
            };

            if (this.singleThreaded)
            {
                WriteChunk(chunk);
            }
            else
            {
                this.chunks.Add(chunk, this.CancellationToken);
            }

            this.uncompressedOffset += bytesFromParent;
            this.lastUncompressedOffset = this.uncompressedOffset;
        }

        /// <summary>
        /// Like WriteParentChunk, but the chunk info also stores parentOffset.
        /// </summary>
        public void WriteParentAtOffsetChunk(int bytesFromParent, long parentOffset)
        {
            if (bytesFromParent == 0)
            {
                return;
            }

            this.EnsureWriteInitialised();

            this.FlushTempBuffer();

            var chunk = new Chunk
            {
                Info = new ChunkInfo
                {
                    UncompressedOffset = this.lastUncompressedOffset,
                    UncompressedSize = bytesFromParent,
                    Format = CompressionFormat.ParentAtOffset,
                    ParentOffset = parentOffset
                }
            };

            if (this.singleThreaded)
            {
                WriteChunk(chunk);
            }
            else
            {
                this.chunks.Add(chunk, this.CancellationToken);
            }

            this.uncompressedOffset += bytesFromParent;
            this.lastUncompressedOffset = this.uncompressedOffset;
        }

        /// <summary>
        /// Writes two all-ones 32-bit words and the Error format's signature straight to the given
        /// stream, using no instance state and no header.
        /// </summary>
        public static void WriteErrorChunk(Stream stream)
        {
            stream.WriteUInt32((uint.MaxValue));
            stream.WriteUInt32((uint.MaxValue));
            stream.WriteInt32((CompressionFormat.Error).ToSignature());
        }

        /// <summary>
        /// Called on every write; the first call sets either backgroundWorker or singleThreaded,
        /// after which the check is skipped.
        /// </summary>
        void EnsureWriteInitialised()
        {
            if (this.backgroundWorker == null && !this.singleThreaded)
            {
                int threadCount = GetActualThreadCount();

                if (threadCount == 1)
                {
                    this.singleThreaded = true;
                    this.WriteHeader();
                }
                else
                {
                    // The worker gets the thread count as its state object and writes the header
                    // itself, so in parallel mode every inner-stream write happens on that task.
                    this.backgroundWorker = LongRunningTaskScheduler.Factory.StartNew(this.ProcessChunks, threadCount, this.CancellationToken);
                    // If the worker faults, completing the queue makes later Add calls throw
                    // instead of blocking forever on a full queue.
                    this.backgroundWorker.ContinueWith(t => this.chunks.CompleteAdding(), TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// Turns buffered bytes into an uncompressed chunk at lastUncompressedOffset; with nothing
        /// buffered it changes nothing. In parallel mode the buffer belongs to the queued chunk
        /// from then on, which is why tempBuffer is cleared.
        /// </summary>
        void FlushTempBuffer()
        {
            if (this.tempBuffer == null)
            {
                this.bytesInBuffer = 0;
            }
            else if (this.bytesInBuffer > 0)
            {
                var chunk = new Chunk
                {
                    Info = new ChunkInfo
                    {
                        UncompressedOffset = this.lastUncompressedOffset,
                        UncompressedSize = this.bytesInBuffer,
                        Format = CompressionFormat.None
                    },
                    Data = this.tempBuffer,
                };

                if (this.singleThreaded)
                {
                    WriteChunk(CompressAndEncryptChunk(chunk));
                    // CompressChunk may swap in a pooled buffer sized to its output, so the chunk's
                    // buffer is returned and a fresh one is taken for the next writes.
                    GCUtils.BufferManager.ReturnBuffer(chunk.Data);
                    this.tempBuffer = null;
                }
                else
                {
                    this.chunks.Add(chunk, this.CancellationToken);
                    this.tempBuffer = null;
                }

                this.bytesInBuffer = 0;
                this.lastUncompressedOffset = this.uncompressedOffset;
            }
        }

        /// <summary>
        /// Worker body: compresses queued chunks using up to actualThreadCount threads and writes
        /// each result on this task, which is what makes the unlocked ChunkIndex update in
        /// WriteChunk hold.
        /// </summary>
        void ProcessChunks(object numThreads)
        {
            int actualThreadCount = (int)numThreads;

            this.WriteHeader();

            var actualChunks =
                ParallelHelper.SelectAsOrdered(
                    this.chunks.GetConsumingEnumerable(),
                    this.CompressAndEncryptChunk,
                    this.CancellationToken,
                    actualThreadCount);

            // The length is rebuilt from the chunks this worker writes.
            this.uncompressedLength = 0;

            foreach (var chunk in actualChunks)
            {
                WriteChunk(chunk);

                // Written chunks give their buffers back to the pool and drop their references so
                // the processed chunks hold nothing.
                GCUtils.BufferManager.ReturnBuffer(chunk.Data);
                chunk.Data = null;
                chunk.Info = null;
            }

            // Reached only after the queue is completed and drained, which Close triggers through
            // CompleteAdding.
            this.WriteFooter();
        }

        /// <summary>
        /// Layout: one version byte, then for version 3 a key flag byte (0 unless both keys are
        /// set; 1 followed by the SHA-256 hash of the chunk key and the chunk key encrypted under
        /// the main key), or for versions 1 and 2 the bytes 1, the parent flag and 0.
        /// </summary>
        void WriteHeader()
        {
            if (this.NoHeaderOrFooter)
            {
                // The version is raised even without a header, because it still selects the chunk
                // and footer layout.
                if (this.PreferredFormat.HasFlag(CompressionFormat.Encrypted) && this.version < 3)
                {
                    this.version = 3;
                }

                this.headerWritten = true;
                return;
            }

            // Encryption forces version 3; otherwise possible parent chunks force at least 2. For
            // example, version 1 with ParentMayBeRequired becomes 2, and with an encrypted format
            // becomes 3.
            if (this.PreferredFormat.HasFlag(CompressionFormat.Encrypted) && this.version < 3)
            {
                this.version = 3;
            }
            else if (this.ParentMayBeRequired && this.version < 2)
            {
                this.version = 2;
            }

            this.InnerStream.WriteByte(this.version);

            if (this.version >= 3)
            {
                if (this.encryptionKey == null || this.encryptionKey.Length == 0 ||
                    this.encryptionKeyForChunks == null || this.encryptionKeyForChunks.Length == 0)
                {
                    this.InnerStream.WriteByte(0);
                }
                else
                {
                    var keyCheckSum = this.encryptionKeyForChunks.ToSHA256Hash();
                    // Padding is off, so this relies on the chunk key being a whole number of
                    // 16-byte AES blocks, as a 256-bit key is.
                    var encryptedKey = this.encryptionKeyForChunks.EncryptWithAes(this.encryptionKey, CipherMode.CBC, PaddingMode.None);

                    this.InnerStream.WriteByte(1);
                    this.InnerStream.Write(keyCheckSum);
                    this.InnerStream.Write(encryptedKey);
                }
            }
            else
            {
                this.InnerStream.WriteByte(1);
                this.InnerStream.WriteByte((byte)(this.ParentMayBeRequired ? 1 : 0));
                this.InnerStream.WriteByte(0);
            }

            headerWritten = true;
        }

        /// <summary>
        /// Versions 1 and 2 end with the Int64 uncompressed length and an Int32 zero; every version
        /// then ends with one more Int32 zero.
        /// </summary>
        void WriteFooter()
        {
            if (this.NoHeaderOrFooter)
            {
                return;
            }

            if (this.version < 3)
            {
                this.InnerStream.WriteInt64(this.uncompressedLength);
                this.InnerStream.WriteInt32(0);
            }

            this.InnerStream.WriteInt32(0);
        }

        /// <summary>
        /// Versions 1 and 2 write Int64 offset, Int32 uncompressed size and Int32 compressed size
        /// plus 4; version 3 drops the offset and the signature bytes from the size. The signature
        /// and DataLength data bytes follow, and for encrypted chunks DataLength is the encrypted
        /// length rather than CompressedSize.
        /// </summary>
        void WriteChunk(Chunk chunk)
        {
            var innerStream = this.InnerStream;

            if (innerStream == null)
            {
                throw new ObjectDisposedException("Stream has already been disposed");
            }

            if (this.version < 3)
            {
                innerStream.WriteInt64(chunk.Info.UncompressedOffset);
                innerStream.WriteInt32(chunk.Info.UncompressedSize);
                innerStream.WriteInt32(chunk.Info.CompressedSize + SIGNATURE_SIZE);
            }
            else
            {
                innerStream.WriteInt32(chunk.Info.UncompressedSize);
                innerStream.WriteInt32(chunk.Info.CompressedSize);
            }

            innerStream.WriteInt32(chunk.Info.Signature);

            if (chunk.DataLength > 0)
            {
                innerStream.Write(chunk.Data, 0, chunk.DataLength);
            }

            // Kept as a maximum because Position can move offsets backwards: chunks ending at
            // 65536 and then at 32768 leave 65536.
            this.uncompressedLength = Math.Max(this.uncompressedLength, chunk.Info.UncompressedOffsetEnd);

            // WriteChunk() is always called from the same thread. Therefore no locking is needed for the ChunkIndex here.
            this.ChunkIndex.Add(chunk.Info);
        }

        /// <summary>
        /// Example on 8 processors: ThreadCount 0 gives 8, -2 gives 6, and -10 gives -2, which is
        /// raised to 1; positive values are used as they are.
        /// </summary>
        public int GetActualThreadCount()
        {
            int threadCount = this.ThreadCount;

            if (threadCount <= 0)
            {
                threadCount = Environment.ProcessorCount + threadCount;

                if (threadCount <= 0)
                {
                    threadCount = 1;
                }
            }

            return threadCount;
        }

        /// <summary>
        /// In parallel mode this runs on several threads at once. Chunks with the Parent flag pass
        /// through untouched; encryption requires both keys and uses the chunk key.
        /// </summary>
        Chunk CompressAndEncryptChunk(Chunk chunk)
        {
            if (chunk.Info.Format.HasFlag(CompressionFormat.Parent))
            {
                return chunk;
            }

            CompressChunk(chunk, this.PreferredFormat);

            if (this.PreferredFormat.HasFlag(CompressionFormat.Encrypted))
            {
                if (this.EncryptionKey == null || this.EncryptionKeyForChunks == null)
                {
                    throw new ArgumentNullException("A valid encryption key is required", innerException: null);
                }
            }
            else
            {
                return chunk;
            }

            // The Version setter refuses a different value once the header is written; WriteHeader
            // already raises encrypted formats to 3 before any chunk is processed.
            if (this.version < 3)
            {
                this.Version = 3;
            }

            EncryptChunk(chunk, this.encryptionKeyForChunks);

            return chunk;
        }

        /// <summary>
        /// Compresses into a pooled scratch buffer sized by LZ4's worst-case bound, also used as
        /// the Zlib target, and keeps the result only if it is smaller than the input.
        /// </summary>
        static void CompressChunk(Chunk chunk, CompressionFormat format)
        {
            // We need to set this from the beginning in case we end up throwing an exception.
            chunk.Info.CompressedSize = chunk.Info.UncompressedSize;

            var tempData = GCUtils.BufferManager.TakeBuffer(
                LZ4.LZ4.CalculateMaxCompressedSize(chunk.Info.UncompressedSize));

            try
            {
                if (format.HasFlag(CompressionFormat.Lz4))
                {
                    chunk.Info.Signature = 1095644209;
                    chunk.Info.CompressedSize = LZ4.LZ4.Compress(chunk.Data, 0, chunk.Info.UncompressedSize,
                        tempData, 0, format.HasFlag(CompressionFormat.High));
                }
                else if (format.HasFlag(CompressionFormat.Zlib))
                {
                    try
                    {
                        using (var tempStream = new MemoryStream(tempData))
                        {
                            var level = format.HasFlag(CompressionFormat.High) ?
                                Zlib.CompressionLevel.BestCompression : Zlib.CompressionLevel.DefaultCompression;

                            using (var deflateStream = new DeflateStream(tempStream, level, true))
                            {
                                deflateStream.Write(chunk.Data, 0, chunk.Info.UncompressedSize);
                            }

                            chunk.Info.Signature = 9483987;
                            chunk.Info.CompressedSize = (int)tempStream.Position;
                        }
                    }
                    catch (NotSupportedException)
                    {
                        // Zlib not supported, just return the original data.
                    }
                }
            }
            finally
            {
                // A tie counts as no gain: a 65536-byte chunk that compresses to 65536 bytes or
                // more is kept raw. A format with neither Lz4 nor Zlib, a caught
                // NotSupportedException or an exception during compression all leave
                // CompressedSize equal to UncompressedSize and take the raw branch.
                if (chunk.Info.CompressedSize < chunk.Info.UncompressedSize)
                {
                    GCUtils.BufferManager.ReturnBuffer(chunk.Data);
                    chunk.Data = tempData;
                }
                else
                {
                    GCUtils.BufferManager.ReturnBuffer(tempData);
                    chunk.Info.Signature = 1095650865;
                    chunk.Info.CompressedSize = chunk.Info.UncompressedSize;
                }

                // DataLength is the number of bytes WriteChunk writes from Data.
                chunk.DataLength = chunk.Info.CompressedSize;
            }
        }

        /// <summary>
        /// Encrypts the CompressedSize bytes with AES-CBC and PKCS7 into a pooled buffer 16 bytes
        /// larger than EncryptedSize, requires the output to be exactly EncryptedSize bytes, then
        /// swaps buffers and adds the Encrypted flag.
        /// </summary>
        static void EncryptChunk(Chunk chunk, byte[] key)
        {
            var encryptedData = GCUtils.BufferManager.TakeBuffer(chunk.Info.EncryptedSize + 16);

            int encryptedLength = chunk.Data.EncryptWithAes(0, chunk.Info.CompressedSize,
                key, CipherMode.CBC, PaddingMode.PKCS7, ref encryptedData, 0);

            if (encryptedLength != chunk.Info.EncryptedSize)
            {
                throw new Exception($"Unexpected encrypted size: {encryptedLength} vs {chunk.Info.EncryptedSize}");
            }

            GCUtils.BufferManager.ReturnBuffer(chunk.Data);
            chunk.Data = encryptedData;
            chunk.DataLength = encryptedLength;
            chunk.Info.Format |= CompressionFormat.Encrypted;
        }

        public override void Close()
        {
            // A null InnerStream means the stream is already closed, so repeated calls do nothing.
            if (this.InnerStream == null)
            {
                return;
            }

            try
            {
                this.FlushTempBuffer();
                this.tempBuffer = null;

                if (this.backgroundWorker != null)
                {
                    // Completing the queue ends the worker's loop so it writes the footer; Wait
                    // then blocks up to WriteTimeout and throws TimeoutException if that runs out.
                    this.chunks.CompleteAdding();
                    if (!this.backgroundWorker.Wait(this.WriteTimeout, this.CancellationToken))
                    {
                        throw new TimeoutException("Timed out waiting for pending chunks to be written");
                    }
                }
                else
                {
                    // Without a worker, the header may still be missing, such as when nothing was
                    // ever written; this still produces a header and footer.
                    if (!this.headerWritten)
                    {
                        this.WriteHeader();
                    }

                    this.WriteFooter();
                }

                // Keys are zeroed only if everything above succeeds; base.Close runs in every
                // case.
                if (this.encryptionKey != null)
                {
                    this.encryptionKey.FillWithZeroes();
                }

                if (this.encryptionKeyForChunks != null)
                {
                    this.encryptionKeyForChunks.FillWithZeroes();
                }
            }
            finally
            {
                base.Close();
            }
        }
    }
}
