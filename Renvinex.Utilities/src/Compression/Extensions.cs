/*
 * Maps between 32-bit stream or chunk signatures and CompressionFormat flag combinations, and
 * builds compressing or decompressing streams around a base stream. The writers emit a 4-byte
 * signature first and then return a stream for the body. The readers consume that signature and
 * choose a matching decoder. Compress, ChunkDecompress and Decompress close the base stream on
 * failure unless asked to leave it open, then rethrow.
 */
using System;
using System.IO;
using Renvinex.Utilities.Compression.LZ4;
using Renvinex.Utilities.Compression.LZMA;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    public static class Extensions
    {
        /// <summary>
        /// Reverses ToSignature for the listed values, and any other value throws, so Format and
        /// the readers below fail on an unrecognised header. Only the stream signature yields
        /// Chunked.
        /// </summary>
        public static CompressionFormat SignatureToFormat(this int signature)
        {
            switch (signature)
            {
                case 1095650865:
                    return CompressionFormat.None;
                case ChunkedBaseStreamGen3.RawEncryptedChunkSignature:
                    return CompressionFormat.Encrypted;
                case 9483987:
                    return CompressionFormat.Zlib;
                case 1095064113:
                    return CompressionFormat.Zlib | CompressionFormat.Encrypted;
                case ChunkedBaseStreamGen3.StreamSignature:
                    return CompressionFormat.Chunked;
                case 1095644977:
                    return CompressionFormat.Lzma;
                case 1095644209:
                    return CompressionFormat.Lz4;
                case ChunkedBaseStreamGen3.Lz4EncryptedChunkSignature:
                    return CompressionFormat.Lz4 | CompressionFormat.Encrypted;
                case 1095651377:
                    return CompressionFormat.Parent;
                case ChunkedBaseStreamGen3.ParentDataChunkSignature:
                    return CompressionFormat.Parent | CompressionFormat.Encrypted;
                case 1095651378:
                    return CompressionFormat.ParentAtOffset;
                case 1095061554:
                    return CompressionFormat.Parent | CompressionFormat.Encrypted | CompressionFormat.High;
                case ChunkedBaseStreamGen3.ErrorChunkSignature:
                    return CompressionFormat.Error;
                default:
                    throw new ArgumentOutOfRangeException(nameof(signature),
                        $"Unknown compression signature {signature.ToString("x8")}");
            }
        }

        /// <summary>
        /// Any format carrying Chunked returns the stream signature whatever its other flags, so
        /// the chunk format is not encoded in the container signature. High is dropped for the Lz4
        /// variants, so Lz4|High maps back to plain Lz4; combinations not listed throw.
        /// </summary>
        public static int ToSignature(this CompressionFormat format)
        {
            if (format.HasFlag(CompressionFormat.Chunked))
            {
                return ChunkedBaseStreamGen3.StreamSignature;
            }
            switch (format)
            {
                case CompressionFormat.None:
                    return 1095650865;
                case CompressionFormat.Encrypted:
                    return ChunkedBaseStreamGen3.RawEncryptedChunkSignature;
                case CompressionFormat.Zlib:
                    return 9483987;
                case CompressionFormat.Zlib | CompressionFormat.Encrypted:
                    return 1095064113;
                case CompressionFormat.Lzma:
                    return 1095644977;
                case CompressionFormat.Lz4:
                case CompressionFormat.Lz4 | CompressionFormat.High:
                    return 1095644209;
                case CompressionFormat.Lz4 | CompressionFormat.Encrypted:
                case CompressionFormat.Lz4 | CompressionFormat.Encrypted | CompressionFormat.High:
                    return ChunkedBaseStreamGen3.Lz4EncryptedChunkSignature;
                case CompressionFormat.Parent:
                    return 1095651377;
                case CompressionFormat.Parent | CompressionFormat.Encrypted:
                    return ChunkedBaseStreamGen3.ParentDataChunkSignature;
                case CompressionFormat.ParentAtOffset:
                    return 1095651378;
                case CompressionFormat.Parent | CompressionFormat.Encrypted | CompressionFormat.High:
                    return 1095061554;
                case CompressionFormat.Error:
                    return ChunkedBaseStreamGen3.ErrorChunkSignature;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), $"Invalid compression format: {format}");
            }
        }

		#region input extensions (deflate)
		/// <summary>
		/// The adapter is created with no push stream first because the DeflateStream needs it as
		/// its output, and the DeflateStream is then attached. Passing true keeps disposal of the
		/// DeflateStream from closing the adapter.
		/// </summary>
		public static Stream DeflateFrom(this Stream input)
        {
            PushToPullAdapterStream pushAdapter = new PushToPullAdapterStream(input, null);
            pushAdapter.PushStream = new DeflateStream(pushAdapter, true);

            return pushAdapter;
        }
        #endregion input extensions (deflate)

        #region deflate / inflate
        /// <summary>
        /// Writes no signature, unlike Compress.
        /// </summary>
        public static DeflateStream Deflate(this Stream output, bool leaveStreamOpen = false)
        {
            return new DeflateStream(output, leaveStreamOpen);
        }

        /// <summary>
        /// Expects the two zlib header bytes, which InflateStream consumes, but no preceding
        /// signature.
        /// </summary>
        public static InflateStream Inflate(this Stream input, bool leaveStreamOpen = false)
        {
            return new InflateStream(input, leaveStreamOpen);
        }
        #endregion deflate / inflate

        #region output extensions (ChunkCompress / Compress)

        /// <summary>
        /// Writes the chunked signature to the output stream and returns a chunked compression stream on top of it.
        /// </summary>
        /// <param name="output">The output push stream.</param>
        /// <param name="leaveStreamOpen">Prevents the base stream from being disposed.</param>
        /// <param name="encryptionKey">When non-null, will be used to encrypt data.</param>
        /// <param name="chunkFormat">The preferred format of the chunks.</param>
        public static ChunkedCompressionStreamGen1 ChunkCompress(this Stream output, bool leaveStreamOpen = false, byte[] encryptionKey = null, CompressionFormat chunkFormat = CompressionFormat.Lz4)
        {
            CompressionFormat format = CompressionFormat.Chunked;
            // A key turns on encryption for the chunk format passed on as PreferredFormat. The
            // container flag does not change the written signature, because ToSignature returns
            // the stream signature for any Chunked format.
            if (encryptionKey != null)
            {
                format |= CompressionFormat.Encrypted;
                chunkFormat |= CompressionFormat.Encrypted;
            }
            // Write signature plus flags.
            output.WriteInt32(format.ToSignature());

            // The signature is written before the stream is created, so it comes ahead of all
            // chunk data.
            return new ChunkedCompressionStreamGen1(output, leaveStreamOpen)
            {
                PreferredFormat = chunkFormat,
                EncryptionKey = encryptionKey
            };
        }

        /// <summary>
        /// Writes the signature for the format, then returns a writer for the body. For example,
        /// Lz4|High writes the plain Lz4 signature and returns an LZ4 stream with HighCompression
        /// set.
        /// </summary>
        public static WrapperStream Compress(this Stream output, bool leaveStreamOpen = false, CompressionFormat format = CompressionFormat.Zlib, byte[] encryptionKey = null)
        {
            try
            {
                int signature = format.ToSignature();

                // Write signature plus flags.
                output.WriteInt32(signature);

                switch (format)
                {
                    case CompressionFormat.None:
                        // No body encoding is applied. With leaveStreamOpen the caller keeps the
                        // stream through DoNotClose; otherwise an existing WrapperStream is
                        // returned as it is, and any other stream is wrapped.
                        return leaveStreamOpen ? output.DoNotClose() : output is WrapperStream alreadyWrapped ? alreadyWrapped : new WrapperStream(output, false);
                    case CompressionFormat.Chunked:
                    case CompressionFormat.Chunked | CompressionFormat.Zlib:
                    case CompressionFormat.Chunked | CompressionFormat.Lz4:
                    case CompressionFormat.Chunked | CompressionFormat.Encrypted:
                    case CompressionFormat.Chunked | CompressionFormat.Zlib | CompressionFormat.Encrypted:
                    case CompressionFormat.Chunked | CompressionFormat.Lz4 | CompressionFormat.Encrypted:
                    case CompressionFormat.Chunked | CompressionFormat.Zlib | CompressionFormat.Encrypted | CompressionFormat.High:
                    case CompressionFormat.Chunked | CompressionFormat.Lz4 | CompressionFormat.Encrypted | CompressionFormat.High:
                        // Validate encryption key if we're using encryption.
                        if (format.HasFlag(CompressionFormat.Encrypted))
                        {
                            // Only encrypted chunk formats need a key. Any exception raised here
                            // is caught below, which closes the output.
                            CryptoUtils.ValidateKey(encryptionKey);
                        }
                        // PreferredFormat keeps the Chunked flag together with any High or
                        // encryption flags from the caller.
                        return new ChunkedCompressionStreamGen1(output, leaveStreamOpen)
                        {
                            PreferredFormat = format,
                            EncryptionKey = encryptionKey
                        };
                    case CompressionFormat.Lz4:
                    case CompressionFormat.Lz4 | CompressionFormat.High:
                        return new LZ4CompressionStream(output, leaveStreamOpen) { HighCompression = format.HasFlag(CompressionFormat.High) };
                    case CompressionFormat.Zlib:
                        // The deflate writer is wrapped by Buffer with a size of 65536.
                        return new DeflateStream(output, leaveStreamOpen).Buffer(false, 65536);
                    // Formats that have a signature but no writer here, such as Lzma, Parent or
                    // Error, throw after the signature bytes have already been written.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(format), $"Invalid compression format: {format}");
                }
            } catch (Exception)
            {
                // The output was handed over to this method, so it is closed on any failure unless
                // the caller keeps it. The exception is rethrown unchanged.
                if (!leaveStreamOpen)
                {
                    output.Close();
                }

                throw;
            }
        }
        #endregion output extensions (ChunkCompress)


        #region input extensions (ChunkDecompress / Decompress)
        /// <summary>
        /// Reads four bytes and accepts only the stream signature. The returned decoder is always
        /// the Gen3 one, with or without a key.
        /// </summary>
        public static ChunkedDecompressionStreamGen3 ChunkDecompress(this Stream input, bool leaveStreamOpen = false, byte[] encryptionKey = null)
        {
            try
            {
                int actualSignature = input.ReadInt32();
                CompressionFormat actualFormat = SignatureToFormat(actualSignature);
                if (!actualFormat.HasFlag(CompressionFormat.Chunked))
                {
                    throw new ArgumentException("Chunked stream expected, but other signature found: " + actualSignature.ToString("x8"), nameof(input));
                }

                return new ChunkedDecompressionStreamGen3(input, leaveStreamOpen, encryptionKey, false);
            }
            catch (Exception)
            {
                if (!leaveStreamOpen)
                {
                    input.Close();
                }

                throw;
            }
        }

        /// <summary>
        /// A chunked stream uses the Gen3 decoder when a key is given and the Gen1 decoder
        /// otherwise. Signatures that map to encrypted, parent, error or combined formats reach the
        /// default branch and throw.
        /// </summary>
        public static WrapperStream Decompress(this Stream input, bool leaveStreamOpen = false, byte[] encryptionKey = null)
        {
            try
            {
                int signature = input.ReadInt32();
                var format = SignatureToFormat(signature);
                switch (format)
                {
                    case CompressionFormat.None:
                        return leaveStreamOpen ? input.DoNotClose() : input is WrapperStream alreadyWrapped ? alreadyWrapped : new WrapperStream(input, false);
                    case CompressionFormat.Zlib:
                        // InflateStream skips the two zlib header bytes, and the result is wrapped
                        // by Buffer with a size of 65536.
                        return new InflateStream(input, leaveStreamOpen).Buffer(false, 65536);
                    case CompressionFormat.Chunked:
                        WrapperStream stream;
                        if (encryptionKey != null)
                        {
                            stream = new ChunkedDecompressionStreamGen3(input, leaveStreamOpen, encryptionKey, false);
                        }
                        else
                        {
                            stream = new ChunkedDecompressionStreamGen1(input, leaveStreamOpen);
                        }
                        return stream;
                    case CompressionFormat.Lz4:
                        return new LZ4DecompressionStream(input, leaveStreamOpen);
                    case CompressionFormat.Lzma:
                        return new LzmaDecompressionStream(input, leaveStreamOpen);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception)
            {
                // Follows the same ownership rule as Compress: the input is closed on any failure
                // unless leaveStreamOpen is set.
                if (!leaveStreamOpen)
                {
                    input.Close();
                }

                throw;
            }
        }
        #endregion input extensions (ChunkDecompress / Decompress)
    }
}
