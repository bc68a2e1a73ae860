/*
 * Reads a chunked stream: a header (version byte and key list) followed by chunk records, each
 * starting with a 4-byte signature. Data chunks are AES-GCM encrypted, either raw or
 * LZ4-compressed, or they point into a parent stream at the same uncompressed offset. Read and
 * Seek share one state machine. LoadNextChunkInfo walks chunk headers and extends a lazily built
 * index. LoadCurrentChunkData, DecryptCurrentChunk and DecompressCurrentChunk then run in that
 * order, guarded by the Loaded, Decrypted and Decompressed flags. The static copy methods and
 * ApplyPatchesAndCopyChunks re-emit chunks into another stream, reusing ciphertext where the key
 * and offset still match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AdvancedDLSupport;

using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

using NLog;


namespace Renvinex.Utilities.Compression
{
	/// <summary>
	/// Stream for decoding data in the chunked compression format.
	/// </summary>
	public class ChunkedDecompressionStreamGen3: ChunkedBaseStreamGen3
	{
		/// <summary>
		/// Read from the application settings, falling back to 8 when the setting is absent.
		/// </summary>
		public static readonly int MaxChunkedCompressionVersion = Settings.AppDotConfig.GetAppSetting<int>("LatestChunkedCompressionVersion", 8);


		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Each chunk record begins with one of these 4-byte signatures. LoadChunkInfo uses the
		/// signature to decide how many header bytes follow and how the sizes are read.
		/// </summary>
		private const int chunkedStreamFormatSignature = 0x414E4331;
		private const int rawEncryptedChunkSignature = 0x41454E31;
		private const int lz4EncryptedChunkSignature = 0x41453431;
		private const int parentDataChunkSignature = 0x41455031;
		private const int errorMarkerSignature = 0x414E4531;
		private const int emptyChunkSignature = 0x414E554C;
		private const int metadataChunkSignature = 0x41505247;
		private const int endOfChunksSignature = 0x41454E44;
		/// <summary>
		/// ReadHeader and VerifyAndCopyStream reject any version byte other than this value.
		/// </summary>
		private const int supportedVersion = 8;
		/// <summary>
		/// Size of the pooled scratch buffer (128 KiB). It must hold at least the largest chunk
		/// info of 28 bytes that LoadChunkInfo reads.
		/// </summary>
		private const int tempBufferSize = 131072;
		/// <summary>
		/// Caps how many bytes of a non-chunked parent stream CopyCompressedChunksNoHeader reads
		/// and re-encodes per WriteChunk call (1 MiB).
		/// </summary>
		private const int partialCopySize = 1048576;

		/// <summary>
		/// IV input for DecryptCurrentChunk: the chunk info followed by the 8-byte virtual
		/// uncompressed offset. Twenty-two bytes fit the 14-byte LZ4 chunk info plus those 8 bytes.
		/// </summary>
		private readonly byte[] dataForIV = new byte[22];
		/// <summary>
		/// ChunkInfo entries in stream order with contiguous offsets. Read and Seek grow it as
		/// chunks are met, while SetIndex and LoadIndexViaChunks fill it at once. Binary search in
		/// Seek is only used once indexLoadedCompletely is true.
		/// </summary>
		private readonly ChunkIndex index = new ChunkIndex();
		/// <summary>
		/// Filled by KeyList.LoadFromStream in ReadHeader. The 2-byte key ID at the start of each
		/// encrypted payload indexes this list.
		/// </summary>
		private readonly List<byte[]> keyList = new List<byte[]>();
		/// <summary>
		/// Identifies this instance in the keyListBaseOffsets map built by
		/// ApplyPatchesAndCopyChunks, so chained parent streams can remap their key IDs.
		/// </summary>
		private readonly Guid uniqueStreamID = Guid.NewGuid();

		/// <summary>
		/// Decrypted chunk payload; for LZ4 chunks it is still compressed. Filled by
		/// DecryptCurrentChunk.
		/// </summary>
		private byte[] compressedChunkData;
		private ChunkInfo currentChunk;
		private int indexOfCurrentChunkInChunkIndex;
		/// <summary>
		/// Plain uncompressed bytes of the current chunk, indexed by currentChunkHead. It also
		/// serves as scratch space for reads from a non-chunked parent stream.
		/// </summary>
		private byte[] currentChunkData;
		/// <summary>
		/// Non-null only for parent-data chunks, where it is ParentStream. Read then pulls bytes
		/// from that stream instead of currentChunkData.
		/// </summary>
		private Stream currentChunkDataStream;
		/// <summary>
		/// Offset in the parent stream that matches the first byte of the current chunk, which is
		/// the chunk's own uncompressed offset.
		/// </summary>
		private long currentChunkDataStreamStartOffset;
		private bool currentChunkDecompressed;
		private bool currentChunkDecrypted;
		/// <summary>
		/// Offset within the current chunk's uncompressed bytes of the next byte to return.
		/// LoadCurrentChunkData resets it to zero.
		/// </summary>
		private long currentChunkHead;
		private bool currentChunkLoaded;
		/// <summary>
		/// Payload exactly as stored after the chunk info: key ID, authentication tag, then
		/// ciphertext.
		/// </summary>
		private byte[] encryptedChunkData;
		private bool endOfStream;
		/// <summary>
		/// Byte distance from innerStreamStartPosition to the first chunk record: one version byte
		/// plus the key list length.
		/// </summary>
		private long firstChunkCompressedOffset;
		private bool indexLoadedCompletely;
		/// <summary>
		/// Recorded only when the inner stream can seek. Every use sits behind a CanSeek check, so
		/// the zero default is never used to position.
		/// </summary>
		private long innerStreamStartPosition;
		/// <summary>
		/// Largest uncompressed chunk end seen so far, or the value given to SetLength. Stays null
		/// until a data chunk has been read.
		/// </summary>
		private long? length;
		/// <summary>
		/// Offsets, relative to the first chunk, where the next chunk record begins in the inner
		/// stream and in uncompressed space. LoadNextChunkInfo reads from here and advances both.
		/// </summary>
		private long nextChunkCompressedOffset;
		private long nextChunkUncompressedOffset;
		/// <summary>
		/// Uncompressed position of this stream, as exposed by Position.
		/// </summary>
		private long position;
		private int version;


		/// <summary>
		/// Initializes a new instance of the <see cref="ChunkedDecompressionStreamGen3"/> class.
		/// </summary>
		/// <param name="innerStream">The backing structure stream.</param>
		/// <param name="leaveInnerStreamOpen"><c>true</c> to leave <paramref name="innerStream"/> open when this stream is disposed,
		/// <c>false</c> to automatically dispose of <paramref name="innerStream"/> on close.</param>
		/// <param name="encryptionKey">Encryption key for blocks, <c>null</c> if no encryption is to be used.</param>
		/// <param name="useHighCompression">Use high compression for the chunks we write.</param>
		/// <exception cref="ArgumentException">
		/// <paramref name="innerStream"/> is not capable of reading.
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="innerStream"/> is a <c>null</c>.
		/// </exception>
		public ChunkedDecompressionStreamGen3(Stream innerStream, bool leaveInnerStreamOpen = false, byte[] encryptionKey = null, bool useHighCompression = false):
			base(innerStream, leaveInnerStreamOpen, useHighCompression)
		{
			// Only reading is checked; ReadHeader consumes the version byte and key list right
			// away, so innerStream must be positioned on the version byte.
			if (!innerStream.CanRead)
			{
				throw new ArgumentException("A readable stream is required for chunked decompression", nameof(innerStream));
			}

			// The pooled TempBuffer taken here is handed back in Close together with the chunk
			// buffers.
			HasOwnBuffer = true;
			TempBuffer = GCUtils.BufferManager.TakeBuffer(tempBufferSize);

			ReadHeader(encryptionKey);
		}


		/// <summary>
		/// Gets or sets a parent stream that the stream will reference to fill in data found in its metadata.
		/// </summary>
		/// <value>
		/// The parent stream to reference.
		/// </value>
		public Stream ParentStream
		{
			// Used by LoadCurrentChunkData as the data source for parent-data chunks. CanSeek,
			// Close and ApplyPatchesAndCopyChunks also inspect it.
			private get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the parent stream should be left open when this stream is closed.
		/// </summary>
		/// <value>
		/// <c>true</c> to leave the parent stream open when this stream is closed, <c>false</c> to dispose of the parent stream when this stream is disposed.
		/// </value>
		public bool LeaveParentStreamOpen
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether seeking should be disabled for this instance.
		/// </summary>
		/// <value>
		/// A value indicating whether seeking is disabled for this instance.
		/// </value>
		public bool DisableSeeking
		{
			private get;
			set;
		}

		/// <summary>
		/// Gets the list of encryption keys extracted from the stream header.
		/// </summary>
		/// <value>
		/// The key list.
		/// </value>
		public List<byte[]> KeyList
		{
			get { return keyList; }
		}

		/// <summary>
		/// Gets and sets the uncompressed offset to apply to the first chunk.
		/// </summary>
		/// <value>
		/// The start virtual offset.
		/// </value>
		public long StartVirtualOffset
		{
			// Added to each chunk's uncompressed offset when the IV is derived in
			// DecryptCurrentChunk. It is also added when CopyCompressedChunksNoHeader decides
			// whether ciphertext can be reused at the output position.
			private get;
			set;
		}


		/// <summary>
		/// Seeking needs seeking enabled, the base stream seekable and, if a parent is attached, a
		/// seekable parent. Parent-data chunks reposition the parent on every seek.
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				if (DisableSeeking)
				{
					return false;
				}

				if (!base.CanSeek)
				{
					return false;
				}

				if (ParentStream != null && !ParentStream.CanSeek)
				{
					return false;
				}

				return true;
			}
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		/// <summary>
		/// Once any chunk info has been read or SetLength was called, the cached value is returned
		/// without a scan. Otherwise every chunk header is scanned, which needs a seekable stream.
		/// </summary>
		public override long Length
		{
			get
			{
				if (!length.HasValue)
				{
					EnsureIndexIsLoadedCompletely();
					if (!length.HasValue)
					{
						// Reached when the scan finds no data chunk before the end marker, because
						// length is only set from loaded chunks.
						throw new InvalidOperationException("Unknown length");
					}
				}

				return length.Value;
			}
		}

		public override long Position
		{
			get { return position; }
			set
			{
				// Assigning the current position does nothing; any other value goes through the
				// seek path.
				if (value != position)
				{
					this.SeekExactly(value);
				}
			}
		}


		/// <summary>
		/// The parent is closed unless LeaveParentStreamOpen is set. The finally block makes sure
		/// the base close and the return of all four pooled buffers happen even if closing the
		/// parent throws.
		/// </summary>
		public override void Close()
		{
			try
			{
				if (ParentStream != null)
				{
					if (!LeaveParentStreamOpen)
					{
						ParentStream.Close();
					}

					ParentStream = null;
				}
			}
			finally
			{
				base.Close();

				GCUtils.BufferManager.ReturnBuffer(ref TempBuffer);
				GCUtils.BufferManager.ReturnBuffer(ref currentChunkData);
				GCUtils.BufferManager.ReturnBuffer(ref compressedChunkData);
				GCUtils.BufferManager.ReturnBuffer(ref encryptedChunkData);
			}
		}

		/// <summary>
		/// Only replaces the cached length reported by Length; no chunk data is changed.
		/// </summary>
		public override void SetLength(long value)
		{
			length = value;
		}

		/// <summary>
		/// Fills buffer chunk by chunk until count is met or the stream ends, and returns the bytes
		/// copied. A count of zero returns 0 without touching the inner stream.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			WrapperStream.VerifyBufferParameters(buffer, offset, count);

			int totalBytesRead = 0;

			while (count > 0)
			{
				// No chunk is active, either after the previous one was used up or before the
				// first read. The next record is read and its flags are reset.
				if (currentChunk == null)
				{
					if (endOfStream)
					{
						break;
					}

					currentChunkDecompressed = false;
					currentChunkLoaded = false;

					currentChunk = LoadNextChunkInfo();
					if (currentChunk == null)
					{
						break;
					}

					// While the index is partial, chunks met by sequential reads are appended,
					// keeping Seek's index position in step.
					if (!indexLoadedCompletely)
					{
						indexOfCurrentChunkInChunkIndex = index.Count;
						index.Add(currentChunk);
					}
				}

				// Load the chunk data if seeking was done into a new chunk
				if (!currentChunkDecompressed)
				{
					// Runs load, decrypt and decompress as needed. For parent chunks the parent
					// stream is then moved to the chunk's start, because the head is zero here
					// after a fresh load.
					DecompressCurrentChunk();

					if (currentChunkDataStream != null && currentChunkDataStream == ParentStream)
					{
						currentChunkDataStream.SeekExactly(currentChunkDataStreamStartOffset);
					}
				}

				// For example, with a 65536-byte chunk and the head at 60000, 5536 bytes remain. A
				// request for 10000 bytes copies 5536, and the next pass moves on to the following
				// chunk.
				long left = currentChunk.UncompressedSize - currentChunkHead;
				if (left == 0)
				{
					currentChunk = null;
					continue;
				}

				// The result fits an int because count is an int.
				int copyCount = (int)Math.Min(left, count);
				if (currentChunkDataStream != null)
				{
					currentChunkDataStream.ReadBuffer(buffer, offset, copyCount);
				}
				else
				{
					// Plain chunks are served from the decompressed buffer at the head offset.
					Buffer.BlockCopy(currentChunkData, (int)currentChunkHead, buffer, offset, copyCount);
				}

				currentChunkHead += copyCount;
				totalBytesRead += copyCount;

				position += copyCount;
				offset += copyCount;
				count -= copyCount;
			}

			return totalBytesRead;
		}

		/// <summary>
		/// Moves past every remaining chunk record without decompressing. The callback receives
		/// each chunk's uncompressed size. Position and the index are not updated.
		/// </summary>
		public void SkipChunksToEnd(Action<long> onProgressDeltaUncompressed = null)
		{
			if (endOfStream)
			{
				return;
			}

			Stream innerStream = VerifyStreamIsOpen();

			// On a seekable inner stream LoadNextChunkInfo seeks straight to each record, so
			// payloads can be skipped.
			while ((currentChunk = LoadNextChunkInfo()) != null)
			{
				// A non-seekable stream can only advance by reading, so the encrypted payload is
				// consumed to reach the next record.
				if (!innerStream.CanSeek)
				{
					currentChunkDecompressed = currentChunkLoaded = currentChunkDecrypted = false;
					LoadCurrentChunkData();
				}

				if (onProgressDeltaUncompressed != null)
				{
					onProgressDeltaUncompressed(currentChunk.UncompressedSize);
				}
			}
		}


		/// <summary>
		/// Copies a whole stream (signature, header and chunks) while checking that the key list
		/// opens with key and that every data chunk authenticates. The first chunk's compressed
		/// offset is given as 7 plus the key list length, counted from the start of source
		/// including the signature.
		/// </summary>
		public static void VerifyAndCopyStream(byte[] key, Stream source, Stream target, Stream targetChunkIndex, Action<ChunkInfo> onChunkCopied = null)
		{
			byte[] tempBuffer = GCUtils.BufferManager.TakeBuffer(tempBufferSize);
			try
			{
				// Format signature
				source.ReadBuffer(tempBuffer, 0, 4);
				// The signature is read in the converter's byte order and must match the stream
				// format signature before anything is written to target.
				int signature = ByteOrderConverter.ToInt32(tempBuffer, 0);

				// Gen 3 compression streams only
				if (signature != chunkedStreamFormatSignature)
				{
					throw new InvalidDataException("Only chunked compression streams are supported");
				}
				target.Write(tempBuffer, 0, 4);

				// Version
				source.ReadBuffer(tempBuffer, 0, 3);

				// The three bytes are the version, then a big-endian key count. For example, 0x00
				// 0x02 gives two keys.
				byte version = tempBuffer[0];
				if (version != supportedVersion)
				{
					throw new InvalidDataException("Unsupported chunked compression stream version: " + version);
				}

				int keyListCount = tempBuffer[1] * 256 + tempBuffer[2];
				if (keyListCount < 1 || keyListCount > short.MaxValue)
				{
					throw new InvalidDataException("Unsupported chunked compression stream key list count: " + keyListCount);
				}

				List<byte[]> targetKeyList = new List<byte[]>();

				// The key list occupies 28 bytes plus 32 per key. For two keys that is 28 + 64 =
				// 92 bytes, so 95 bytes follow the signature.
				int keyListLength = (28 + 32 * keyListCount);
				// The buffer is grown to hold the whole header. The three bytes already read must
				// survive, because the full header is written from offset 0 below.
				GCUtils.BufferManager.TakeBuffer(ref tempBuffer, 3 + keyListLength, true);
				source.ReadBuffer(tempBuffer, 3, keyListLength);
				// The view starts at the key count, so LoadFromStream sees the count followed by
				// the key list. It is opened read-only over the pooled buffer.
				using (MemoryStream ms = new MemoryStream(tempBuffer, 1, 2 + keyListLength, false, true))
				{
					Renvinex.Utilities.Cryptography.KeyList.LoadFromStream(ms, key, targetKeyList);
				}
				// The header is copied verbatim to target only after the key list has loaded.
				target.Write(tempBuffer, 0, 3 + keyListLength);

				// The chunk index stream starts with the version byte and an Int32 of -1.
				if (targetChunkIndex != null)
				{
					targetChunkIndex.WriteByte(supportedVersion);
					targetChunkIndex.WriteInt32(-1);
				}

				// Copy chunks
				VerifyAndCopyChunks(targetKeyList, source, target, targetChunkIndex, onChunkCopied, 0, 7 + keyListLength, ref tempBuffer);
			}
			finally
			{
				GCUtils.BufferManager.ReturnBuffer(ref tempBuffer);
			}
		}

		/// <summary>
		/// Pooled-buffer wrapper around the private overload for callers that already hold a key
		/// list and have positioned source on a chunk record.
		/// </summary>
		public static void VerifyAndCopyChunks(List<byte[]> keyList, Stream source, Stream target, Stream targetChunkIndex, Action<ChunkInfo> onChunkCopied, long uncompressedOffset, long compressedOffset = 0)
		{
			byte[] tempBuffer = GCUtils.BufferManager.TakeBuffer(tempBufferSize);
			try
			{
				VerifyAndCopyChunks(keyList, source, target, targetChunkIndex, onChunkCopied, uncompressedOffset, compressedOffset, ref tempBuffer);
			}
			finally
			{
				GCUtils.BufferManager.ReturnBuffer(ref tempBuffer);
			}
		}

		/// <summary>
		/// Verifies each encrypted chunk by decrypting it into a throwaway buffer. It then writes
		/// the chunk bytes unchanged to target and its chunk info to targetChunkIndex, until the
		/// end marker is copied.
		/// </summary>
		private static void VerifyAndCopyChunks(List<byte[]> keyList, Stream source, Stream target, Stream targetChunkIndex, Action<ChunkInfo> onChunkCopied, long uncompressedOffset, long compressedOffset, ref byte[] buffer)
		{
			byte[] encContentBuffer = GCUtils.BufferManager.TakeBuffer(65536);
			try
			{
				byte[] hashBuffer = new byte[16];
				byte[] keyIdBuffer = new byte[KeyIdSize];

				ChunkInfo chunkInfo = new ChunkInfo
				{
					UncompressedOffset = uncompressedOffset,
					CompressedOffset = compressedOffset
				};

				// A single ChunkInfo is reused for every record, so a callback that keeps it must
				// copy it.
				while (true)
				{
					LoadChunkInfo(source, buffer, chunkInfo);

					// Empty and metadata records are not written to target or the index; only the
					// callback sees them.
					if (chunkInfo.Signature == emptyChunkSignature || chunkInfo.Signature == metadataChunkSignature)
					{
						// Informational chunks
					}
					else if (chunkInfo.Signature == endOfChunksSignature)
					{
						// The end marker is copied to both outputs, which ends the loop.
						target.Write(buffer, 0, chunkInfo.InfoSize);
						if (targetChunkIndex != null)
						{
							targetChunkIndex.Write(buffer, 0, chunkInfo.InfoSize);
						}
						break;
					}
					else
					{
						// Only support encrypted data chunks here
						CompressionFormat format = chunkInfo.Signature.SignatureToFormat();
						// Any data signature whose format lacks the encrypted flag is rejected.
						if (!format.HasFlag(CompressionFormat.Encrypted))
						{
							throw new InvalidDataException(string.Format("Chunk is not encrypted ({0:x16})", chunkInfo.Signature));
						}

						// Insert key ID and copy next part
						byte infoSize = chunkInfo.InfoSize;
						// Parent-data chunks store no key ID and use key 0. Every other data chunk
						// is followed by a 2-byte key ID.
						bool hasDefaultKeyID = chunkInfo.Signature == parentDataChunkSignature;
						int keyId = hasDefaultKeyID ? 0 : source.ReadInt16(keyIdBuffer);

						if (keyId < 0 || keyId >= keyList.Count)
						{
							throw new InvalidDataException("Invalid key ID: " + keyId);
						}

						// Compute the hash for IV
						ByteOrderConverter.ToBytes(chunkInfo.UncompressedOffset, buffer, chunkInfo.InfoSize);

						// The IV is the MD5 of the chunk info followed by its 8-byte uncompressed
						// offset. This must run before the key ID below overwrites those offset
						// bytes.
						EvpMd5.ComputeHashStatic(buffer, 0, chunkInfo.InfoSize + 8, hashBuffer, 0);

						// Putting the key ID right after the info makes the buffer match the
						// source layout (info, key ID, tag, ciphertext), so it can be written
						// verbatim.
						if (!hasDefaultKeyID)
						{
							Buffer.BlockCopy(keyIdBuffer, 0, buffer, chunkInfo.InfoSize, KeyIdSize);

							infoSize += KeyIdSize;
						}

						// The buffer is grown while keeping the info and key ID, then tag and
						// ciphertext are read after them.
						GCUtils.BufferManager.TakeBuffer(ref buffer, infoSize + TagSize + chunkInfo.CompressedSize, true);
						source.ReadBuffer(buffer, infoSize, TagSize + chunkInfo.CompressedSize);

						// Holds the decrypted content only so the tag can be checked; the
						// plaintext is discarded.
						GCUtils.BufferManager.TakeBuffer(ref encContentBuffer, chunkInfo.CompressedSize, false);
						try
						{
							// Any decryption failure, such as a tag mismatch or wrong key, is
							// reported as corrupt data.
							EvpAesGcm.Decrypt(keyList[keyId], hashBuffer, 0,
								buffer, infoSize,
								buffer, infoSize + TagSize,
								chunkInfo.CompressedSize,
								encContentBuffer, 0);
						}
						catch (Exception ex)
						{
							throw new InvalidDataException("Chunk data is corrupt: " + ex.Message, ex);
						}

						// Copy chunk data
						target.Write(buffer, 0, infoSize + TagSize + chunkInfo.CompressedSize);

						// The index receives only the chunk info, without key ID or payload.
						if (targetChunkIndex != null)
						{
							targetChunkIndex.Write(buffer, 0, chunkInfo.InfoSize);
						}
					}

					// InfoBuffer points at the shared working buffer, which the next record
					// overwrites.
					if (onChunkCopied != null)
					{
						chunkInfo.InfoBuffer = buffer;
						onChunkCopied(chunkInfo);
					}

					// Advances both offsets to the end of this record so the next record is placed
					// right after it.
					chunkInfo.UncompressedOffset = chunkInfo.UncompressedOffsetEnd;
					chunkInfo.CompressedOffset = chunkInfo.CompressedOffsetEnd;
				}
			}
			finally
			{
				// Zeroed before returning it to the pool so decrypted chunk content does not
				// linger in the pooled buffer.
				encContentBuffer.FillWithZeroes();

				GCUtils.BufferManager.ReturnBuffer(encContentBuffer);
			}
		}

		/// <summary>
		/// Pooled-buffer wrapper around the private overload that copies chunk records without
		/// verifying them.
		/// </summary>
		public static void CopyChunks(Stream source, Stream target, Stream targetChunkIndex, Action<ChunkInfo> onChunkCopied, long uncompressedOffset, long compressedOffset)
		{
			byte[] tempBuffer = GCUtils.BufferManager.TakeBuffer(tempBufferSize);
			try
			{
				CopyChunks(source, target, targetChunkIndex, onChunkCopied, uncompressedOffset, compressedOffset, ref tempBuffer);
			}
			finally
			{
				GCUtils.BufferManager.ReturnBuffer(ref tempBuffer);
			}
		}

		/// <summary>
		/// Same record walk as VerifyAndCopyChunks, but with no encryption check and no decryption;
		/// data chunks are copied as stored.
		/// </summary>
		private static void CopyChunks(Stream source, Stream target, Stream targetChunkIndex, Action<ChunkInfo> onChunkCopied, long uncompressedOffset, long compressedOffset, ref byte[] buffer)
		{
			byte[] keyIdBuffer = new byte[KeyIdSize];

			ChunkInfo chunkInfo = new ChunkInfo
			{
				UncompressedOffset = uncompressedOffset,
				CompressedOffset = compressedOffset
			};

			while (true)
			{
				LoadChunkInfo(source, buffer, chunkInfo);

				if (chunkInfo.Signature == emptyChunkSignature || chunkInfo.Signature == metadataChunkSignature)
				{
					// Informational chunks
				}
				else if (chunkInfo.Signature == endOfChunksSignature)
				{
					target.Write(buffer, 0, chunkInfo.InfoSize);
					if (targetChunkIndex != null)
					{
						targetChunkIndex.Write(buffer, 0, chunkInfo.InfoSize);
					}
					break;
				}
				else
				{
					// Insert key ID and copy next part
					byte infoSize = chunkInfo.InfoSize;
					// Parent-data chunks carry no key ID, so nothing extra is read for them.
					bool hasDefaultKeyID = chunkInfo.Signature == parentDataChunkSignature;
					int keyId = hasDefaultKeyID ? 0 : source.ReadInt16(keyIdBuffer);
					// Writes the uncompressed offset after the info, but for keyed chunks the key
					// ID then overwrites the start of it. Only the bytes up to infoSize are
					// written below.
					ByteOrderConverter.ToBytes(chunkInfo.UncompressedOffset, buffer, chunkInfo.InfoSize);

					if (!hasDefaultKeyID)
					{
						Buffer.BlockCopy(keyIdBuffer, 0, buffer, chunkInfo.InfoSize, KeyIdSize);

						infoSize += KeyIdSize;
					}

					// The buffer is grown while keeping the info and key ID, and the tag and
					// payload are read after them.
					GCUtils.BufferManager.TakeBuffer(ref buffer, infoSize + TagSize + chunkInfo.CompressedSize, true);
					source.ReadBuffer(buffer, infoSize, TagSize + chunkInfo.CompressedSize);

					// Copy chunk data
					target.Write(buffer, 0, infoSize + TagSize + chunkInfo.CompressedSize);

					if (targetChunkIndex != null)
					{
						targetChunkIndex.Write(buffer, 0, chunkInfo.InfoSize);
					}
				}

				if (onChunkCopied != null)
				{
					chunkInfo.InfoBuffer = buffer;
					onChunkCopied(chunkInfo);
				}

				chunkInfo.UncompressedOffset = chunkInfo.UncompressedOffsetEnd;
				chunkInfo.CompressedOffset = chunkInfo.CompressedOffsetEnd;
			}
		}


		/// <summary>
		/// Reads one chunk record header into buffer from offset 0 and fills the signature, info
		/// size and sizes. It returns false only for the end marker and throws on an error marker,
		/// an unknown signature, a bad checksum or bad sizes. buffer must hold at least 28 bytes.
		/// </summary>
		internal static bool LoadChunkInfo(Stream stream, byte[] buffer, ChunkInfo chunkInfo)
		{
			stream.ReadBuffer(buffer, 0, 4);
			chunkInfo.Signature = ByteOrderConverter.ToInt32(buffer, 0);

			switch (chunkInfo.Signature)
			{
				// Encrypted data chunk with a checksummed header
				case rawEncryptedChunkSignature:
				{
					// Raw layout: signature, 4-byte uncompressed size, 2-byte checksum. Raw data
					// is stored uncompressed, so both sizes are equal.
					chunkInfo.InfoSize = 10;

					stream.ReadBuffer(buffer, 4, chunkInfo.InfoSize - 4);
					chunkInfo.UncompressedSize = ByteOrderConverter.ToInt32(buffer, 4);
					chunkInfo.CompressedSize = chunkInfo.UncompressedSize;

					// The checksum is the low 16 bits of the CRC over every header byte before it,
					// including the signature.
					ushort checksum = ByteOrderConverter.ToUInt16(buffer, 8);
					if (((Renvinex.Utilities.Cryptography.Extensions.ToCrc(buffer, 0, chunkInfo.InfoSize - 2) & 0xffff)) != checksum)
					{
						throw new InvalidDataException("Invalid checksum found for chunk index");
					}
					break;
				}

				// Encrypted LZ4 data chunk with a checksummed header
				case lz4EncryptedChunkSignature:
				{
					// LZ4 layout: signature, uncompressed size, compressed size, then a 2-byte
					// checksum at offset 12.
					chunkInfo.InfoSize = 14;

					stream.ReadBuffer(buffer, 4, chunkInfo.InfoSize - 4);
					chunkInfo.UncompressedSize = ByteOrderConverter.ToInt32(buffer, 4);
					chunkInfo.CompressedSize = ByteOrderConverter.ToInt32(buffer, 8);

					ushort checksum = ByteOrderConverter.ToUInt16(buffer, 12);
					if (((Renvinex.Utilities.Cryptography.Extensions.ToCrc(buffer, 0, chunkInfo.InfoSize - 2) & 0xffff)) != checksum)
					{
						throw new InvalidDataException("Invalid checksum found for chunk index");
					}
					break;
				}

				// Data chunk referencing the parent stream
				case parentDataChunkSignature:
				{
					// Parent layout: signature and uncompressed size, with no checksum and no
					// stored payload.
					chunkInfo.InfoSize = 8;

					stream.ReadBuffer(buffer, 4, 4);
					chunkInfo.UncompressedSize = ByteOrderConverter.ToInt32(buffer, 4);
					chunkInfo.CompressedSize = 0;
					break;
				}

				// Error marker
				case errorMarkerSignature:
				{
					// A stream that ends in an error marker was cut off by a failed copy; see the
					// catch in ApplyPatchesAndCopyChunks.
					throw new ErrorChunkException();
				}

				// Empty chunk
				case emptyChunkSignature:
				{
					chunkInfo.InfoSize = 4;
					chunkInfo.UncompressedSize = 0;
					chunkInfo.CompressedSize = 0;
					break;
				}

				// Metadata chunk without data
				case metadataChunkSignature:
				{
					// The 24 bytes after the signature are read to move past them but are not
					// parsed.
					chunkInfo.InfoSize = 28;

					stream.ReadBuffer(buffer, 4, chunkInfo.InfoSize - 4);
					chunkInfo.UncompressedSize = 0;
					chunkInfo.CompressedSize = 0;
					break;
				}

				// End of the chunk data
				case endOfChunksSignature:
				{
					// The end marker returns before the size check, and the caller treats false as
					// end of chunks.
					chunkInfo.InfoSize = 4;
					chunkInfo.UncompressedSize = 0;
					chunkInfo.CompressedSize = 0;
					return false;
				}

				default:
				{
					// The position is only available on seekable streams; it points back at the
					// signature that was just read.
					string position = stream.CanSeek ? "at position " + (stream.Position - 4) : string.Empty;
					throw new InvalidDataException(string.Format("Unknown compression signature {0:x8} {1}", chunkInfo.Signature, position));
				}
			}

			VerifyChunkSizes(chunkInfo);

			return true;
		}

		/// <summary>
		/// Rejects negative sizes. The upper limit leaves 32 bytes of headroom, so sums such as
		/// info plus key ID plus tag plus compressed size, computed as int elsewhere, cannot
		/// overflow.
		/// </summary>
		private static void VerifyChunkSizes(ChunkInfo chunkInfo)
		{
			// Leave room for the chunk info, key ID and authentication tag that accompany the chunk data
			if (chunkInfo.UncompressedSize < 0 || chunkInfo.CompressedSize < 0 || chunkInfo.CompressedSize > int.MaxValue - 32)
			{
				throw new InvalidDataException(string.Format("Invalid chunk size found for chunk index ({0}, {1})", chunkInfo.UncompressedSize, chunkInfo.CompressedSize));
			}
		}


		/// <summary>
		/// Applies the patches in the chunk registry and copies the chunks to <paramref name="targetStream"/> without executing any decompression.
		/// </summary>
		/// <param name="targetStream">Target stream to write compressed blocks to.</param>
		/// <param name="targetKey">Encryption key to use when writing.</param>
		/// <param name="collapseKeyList">Use an updated key encoding scheme where the stream itself is consulted for key IDs.</param>
		/// <param name="uncompressedStartOffset">Uncompressed offset at this level to start copying from.</param>
		/// <param name="uncompressedSize">Number of bytes within this level to capture.</param>
		/// <param name="uncompressedOutputPos">Upper-level uncompressed position. Used for metadata calculations and progress reporting.</param>
		/// <param name="chunkIndexStream">Stream to store a chunk index for <paramref name="targetStream"/> to.</param>
		/// <param name="onProgressDelta">Called to notify caller that a chunk has been updated.</param>
		public void ApplyPatchesAndCopyChunks(Stream targetStream, byte[] targetKey, bool collapseKeyList = false, long uncompressedStartOffset = 0, long uncompressedSize = long.MaxValue, long uncompressedOutputPos = 0, Stream chunkIndexStream = null, Action<long> onProgressDelta = null)
		{
			// Maps each stream in the parent chain to where its keys begin in the combined target
			// key list. This stream's keys come first at base 0.
			Dictionary<Guid, int> keyListBaseOffsets = new Dictionary<Guid, int>(128)
			{
				{ uniqueStreamID, 0 }
			};

			// The combined list starts as a copy of this stream's own keys.
			List<byte[]> targetKeyList = new List<byte[]>(keyList);
			if (!collapseKeyList)
			{
				// Unless collapseKeyList is set, the keys of every chained parent are appended.
				// Parent chunks whose ciphertext is kept can then still be decrypted with their
				// original keys.
				WrapperStream wrapper = ParentStream as WrapperStream;
				while (wrapper != null)
				{
					// A parent counts if it is itself a chunked stream or wraps one directly; the
					// walk stops at the first parent that is neither.
					ChunkedDecompressionStreamGen3 parentStream = wrapper as ChunkedDecompressionStreamGen3 ?? wrapper.GetInnerStreams().OfType<ChunkedDecompressionStreamGen3>().FirstOrDefault();
					if (parentStream == null)
					{
						break;
					}

					// For example, with two own keys and a parent holding three, the parent's base
					// is 2. The parent's key ID 1 then becomes 3 in the output.
					keyListBaseOffsets[parentStream.uniqueStreamID] = targetKeyList.Count;

					targetKeyList.AddRange(parentStream.keyList);

					wrapper = parentStream.ParentStream as WrapperStream;
				}
			}

			// TempBuffer is resized before WriteHeader, which uses it when writing.
			GCUtils.BufferManager.TakeBuffer(ref TempBuffer, DefaultTempBufferSize, false);
			WriteHeader(targetStream, targetKeyList, targetKey, chunkIndexStream);
			try
			{
				// Output starts at uncompressedOutputPos. Nested parent copies advance the same
				// value through the ref parameter.
				CopyCompressedChunksNoHeader(targetStream, uncompressedStartOffset, uncompressedSize, chunkIndexStream, onProgressDelta, targetKeyList, keyListBaseOffsets, ref uncompressedOutputPos);
			}
			catch (ErrorChunkException ex)
			{
				logger.Debug(ex, ex.Message);

				logger.Trace("Writing error chunk");

				// An error marker is written so readers of a partial output fail with
				// ErrorChunkException instead of reading a stream that looks complete. The
				// exception is then rethrown.
				targetStream.WriteInt32(errorMarkerSignature, TempBuffer);
				throw;
			}

			// The footer is written only after every chunk has been copied.
			WriteFooter(targetStream, chunkIndexStream);
		}

		/// <summary>
		/// Copies uncompressedSize bytes starting at uncompressedStartOffset into stream as
		/// encrypted chunks. Parent-data ranges are delegated to the parent, partial chunks are
		/// re-encoded, and whole chunks are passed on with reused or re-encrypted ciphertext. Read
		/// and decode failures become ErrorChunkException.
		/// </summary>
		private void CopyCompressedChunksNoHeader(Stream stream, long uncompressedStartOffset, long uncompressedSize, Stream chunkIndexStream, Action<long> onProgressDelta, List<byte[]> targetKeyList, Dictionary<Guid, int> keyListBaseOffsets, ref long uncompressedOutputPos)
		{
			// Positions the shared state machine so currentChunk and currentChunkHead describe the
			// first byte to copy.
			this.SeekExactly(uncompressedStartOffset);

			long left = uncompressedSize;
			while (left > 0)
			{
				// Same chunk advance as in Read: a new chunk is loaded and indexed when the
				// previous one is used up.
				if (currentChunk == null)
				{
					if (endOfStream)
					{
						break;
					}

					currentChunkDecompressed = false;
					currentChunkLoaded = false;

					try
					{
						currentChunk = LoadNextChunkInfo();
					}
					catch (Exception ex)
					{
						throw new ErrorChunkException(ex);
					}

					if (currentChunk == null)
					{
						break;
					}

					if (!indexLoadedCompletely)
					{
						indexOfCurrentChunkInChunkIndex = index.Count;
						index.Add(currentChunk);
					}
				}

				// Only the stored payload is needed at first; decompression is deferred because
				// whole chunks may be copied encrypted.
				if (!currentChunkLoaded)
				{
					try
					{
						LoadCurrentChunkData();
					}
					catch (Exception ex)
					{
						throw new ErrorChunkException(ex);
					}
				}

				// A used-up chunk is dropped and the loop moves on to the next one.
				long currentChunkRemaining = currentChunk.UncompressedSize - currentChunkHead;
				if (currentChunkRemaining == 0)
				{
					currentChunk = null;
					continue;
				}

				// For example, with a 100000-byte chunk, head 0 and at least 100000 bytes left,
				// this equals the chunk size, which selects the whole-chunk branch below.
				int currentRemaining = (int)Math.Min(Math.Min(currentChunkRemaining, left), int.MaxValue);
				int copyCount = currentRemaining;
				int progressCount = copyCount;

				// Use the source as the data
				if (currentChunkDataStream != null)
				{
					// The range is taken from a chunked parent by recursing into it with the
					// parent's own offsets and the shared output position and key map.
					ChunkedDecompressionStreamGen3 parentStream = currentChunkDataStream as ChunkedDecompressionStreamGen3;
					if (parentStream != null)
					{
						// Call that sub-stream instead
						parentStream.CopyCompressedChunksNoHeader(stream, currentChunkDataStreamStartOffset + currentChunkHead, currentRemaining, chunkIndexStream, onProgressDelta, targetKeyList, keyListBaseOffsets, ref uncompressedOutputPos);
						// The recursive call has already advanced uncompressedOutputPos and
						// reported progress, so nothing is counted again here.
						progressCount = 0;
					}
					else
					{
						try
						{
							// Limit the chunk size
							copyCount = progressCount = Math.Min(currentRemaining, partialCopySize);
							// At most 1 MiB of parent data is read per pass; the loop keeps going
							// until the range is done.
							CheckCurrentChunkDataCapacity(copyCount);

							currentChunkDataStream.SeekExactly(currentChunkDataStreamStartOffset + currentChunkHead);
							currentChunkDataStream.ReadBuffer(currentChunkData, 0, copyCount);
						}
						catch (Exception ex)
						{
							throw new ErrorChunkException(ex);
						}

						// WriteChunk encodes these plain bytes as a new chunk at the current
						// output position.
						WriteChunk(currentChunkData, 0, copyCount, uncompressedOutputPos, targetKeyList, stream, chunkIndexStream);
					}
				}

				// Copy partially decompressed or fully compressed data
				else if (currentChunk.UncompressedSize != currentRemaining)
				{
					// Reached when only part of the chunk is wanted, because the head is non-zero
					// or fewer bytes are left than the chunk holds. The slice is taken from the
					// decompressed bytes.
					if (!currentChunkDecompressed)
					{
						try
						{
							DecompressCurrentChunk();
						}
						catch (Exception ex)
						{
							throw new ErrorChunkException(ex);
						}
					}

					WriteChunk(currentChunkData, (int)currentChunkHead, copyCount, uncompressedOutputPos, targetKeyList, stream, chunkIndexStream);
				}

				// Ensure the key maps to the correct entry
				else
				{
					// The whole chunk is copied. The IV depends on the uncompressed offset, so the
					// stored ciphertext stays valid only if the chunk lands at the same virtual
					// offset in the output.
					int keyId = 0;
					bool useEncryptedData = currentChunk.UncompressedOffset + StartVirtualOffset == uncompressedOutputPos;

					if (useEncryptedData)
					{
						// Reuse also needs this stream in the key map and a remapped key ID inside
						// the target key list; otherwise the chunk is re-encrypted.
						int base_;
						if (!keyListBaseOffsets.TryGetValue(uniqueStreamID, out base_))
						{
							useEncryptedData = false;
						}
						else
						{
							keyId = base_ + ByteOrderConverter.ToInt16(encryptedChunkData, 0);
							useEncryptedData = keyId >= 0 && keyId < targetKeyList.Count;
						}
					}

					int encryptedSize = currentChunk.EncryptedSize;
					// 14 bytes cover the largest chunk info (LZ4) ahead of the payload.
					GCUtils.BufferManager.TakeBuffer(ref TempBuffer, 14 + encryptedSize, false);
					int infoCount = StoreChunkInfo(TempBuffer, 0, currentChunk.Signature, currentChunk.UncompressedSize, currentChunk.CompressedSize);
					if (!useEncryptedData)
					{
						try
						{
							DecryptCurrentChunk();
						}
						catch (Exception ex)
						{
							throw new ErrorChunkException(ex);
						}

						// The decrypted payload is encrypted again for the output position, right
						// after the chunk info in TempBuffer, and the size of the new payload
						// replaces encryptedSize.
						encryptedSize = EncryptChunkData(uncompressedOutputPos, TempBuffer, 0, infoCount, targetKeyList, 0, compressedChunkData, 0, currentChunk.CompressedSize, TempBuffer, infoCount);
					}
					else
					{
						// The stored payload is copied unchanged, then its leading key ID is
						// replaced with the remapped one.
						Buffer.BlockCopy(encryptedChunkData, 0, TempBuffer, infoCount, encryptedSize);

						ByteOrderConverter.ToBytes((short)keyId, TempBuffer, infoCount);
					}

					stream.Write(TempBuffer, 0, infoCount + encryptedSize);

					// Record the chunk info
					if (chunkIndexStream != null)
					{
						// The index receives the chunk info only.
						chunkIndexStream.Write(TempBuffer, 0, infoCount);
					}

					// Mark read
					currentChunk = null;
				}

				// Record progress
				currentChunkHead += copyCount;
				// After a whole-chunk copy currentChunk is null, and the head is reset when the
				// next chunk's data loads.
				position += copyCount;
				left -= copyCount;

				// Progress is reported in uncompressed bytes written at this level.
				if (progressCount > 0)
				{
					uncompressedOutputPos += progressCount;
					if (onProgressDelta != null)
					{
						onProgressDelta(progressCount);
					}
				}
			}
		}


		/// <summary>
		/// Replaces the index with the given chunks and recomputes every offset in order from zero,
		/// overwriting the offsets stored in those ChunkInfo objects.
		/// </summary>
		public void SetIndex(ICollection<ChunkInfo> chunkIndex)
		{
			index.Clear();

			// Optionally clear the index and rebuild it again
			if (chunkIndex == null)
			{
				// A null collection clears the index and lets Read and Seek build it again lazily.
				indexLoadedCompletely = false;
				return;
			}

			// Load the specified chunk information
			index.Capacity = chunkIndex.Count;

			// The chunks must be given in stream order, because each chunk's offsets are taken
			// from the end of the one before it.
			long uncompressedOffset = 0;
			long compressedOffset = 0;

			foreach (ChunkInfo chunkInfo in chunkIndex)
			{
				chunkInfo.UncompressedOffset = uncompressedOffset;
				chunkInfo.CompressedOffset = compressedOffset;

				uncompressedOffset = chunkInfo.UncompressedOffsetEnd;
				compressedOffset = chunkInfo.CompressedOffsetEnd;

				index.Add(chunkInfo);
			}
			indexLoadedCompletely = true;
		}


		#region Source read and preparation methods

		/// <summary>
		/// Reads the current chunk's stored payload, or sets up the parent stream as its source. It
		/// resets the head and the decrypt and decompress flags first, and does nothing if the
		/// chunk is already loaded.
		/// </summary>
		private void LoadCurrentChunkData()
		{
			if (currentChunkLoaded)
			{
				return;
			}

			currentChunkHead = 0;

			currentChunkDataStream = null;

			currentChunkDecompressed = false;
			currentChunkDecrypted = false;

			switch (currentChunk.Signature)
			{
				case lz4EncryptedChunkSignature:
				case rawEncryptedChunkSignature:
				{
					int encryptedSize = currentChunk.EncryptedSize;
					CheckEncryptedChunkDataCapacity(encryptedSize);

					Stream innerStream = VerifyStreamIsOpen();

					// Position
					if (innerStream.CanSeek)
					{
						// The payload follows the chunk info. On a non-seekable stream it is read
						// from wherever the stream stands, which is right after the info that
						// LoadNextChunkInfo just read.
						innerStream.SeekExactly(innerStreamStartPosition + firstChunkCompressedOffset + currentChunk.CompressedOffset + currentChunk.InfoSize);
					}

					// EncryptedSize bytes are read: key ID, tag and ciphertext.
					innerStream.ReadBuffer(encryptedChunkData, 0, encryptedSize);
					break;
				}

				// No compression. The actual data is found in the parent stream.
				case parentDataChunkSignature:
				{
					// Parent-data chunks cannot be read without an attached parent.
					if (ParentStream == null)
					{
						throw new InvalidDataException("No parent stream is available");
					}

					// The parent holds this chunk's bytes at the same uncompressed offset. Nothing
					// needs decrypting or decompressing, so the chunk is marked decompressed right
					// away.
					currentChunkDataStream = ParentStream;
					currentChunkDataStreamStartOffset = currentChunk.UncompressedOffset;
					currentChunkDecompressed = true;
					break;
				}

				default:
				{
					throw new NotSupportedException(string.Format("Unsupported chunk compression format: {0:x8}", currentChunk.Signature));
				}
			}

			currentChunkLoaded = true;
		}

		/// <summary>
		/// Produces the uncompressed chunk bytes in currentChunkData, loading and decrypting first
		/// when their flags are not set.
		/// </summary>
		private void DecompressCurrentChunk()
		{
			if (!currentChunkLoaded)
			{
				LoadCurrentChunkData();
			}

			if (currentChunkDecompressed)
			{
				return;
			}

			if (!currentChunkDecrypted)
			{
				DecryptCurrentChunk();
			}

			switch (currentChunk.Signature)
			{
				case rawEncryptedChunkSignature:
				{
					CheckCurrentChunkDataCapacity(currentChunk.UncompressedSize);

					// Raw chunks are already plain once decrypted, so they are copied as is.
					Buffer.BlockCopy(compressedChunkData, 0, currentChunkData, 0, currentChunk.UncompressedSize);
					currentChunkDecompressed = true;
					break;
				}

				case lz4EncryptedChunkSignature:
				{
					CheckCurrentChunkDataCapacity(currentChunk.UncompressedSize);

					// LZ4 chunks expand from CompressedSize to UncompressedSize bytes.
					LZ4.LZ4.Decompress(compressedChunkData, 0, currentChunk.CompressedSize, currentChunkData, 0, currentChunk.UncompressedSize);
					currentChunkDecompressed = true;
					break;
				}

				case parentDataChunkSignature:
				{
					currentChunkDecompressed = true;
					break;
				}

				default:
				{
					throw new NotSupportedException(string.Format("Unsupported chunk compression format: {0:x8}", currentChunk.Signature));
				}
			}
		}

		/// <summary>
		/// Decrypts encryptedChunkData into compressedChunkData with the key chosen by the
		/// payload's key ID. The IV is derived from the chunk info and virtual offset.
		/// </summary>
		private void DecryptCurrentChunk()
		{
			if (currentChunkDecrypted)
			{
				return;
			}

			int keyId;
			int keyIdSize;

			switch (currentChunk.Signature)
			{
				case rawEncryptedChunkSignature:
				{
					// The key ID is the first two bytes of the payload; the tag and ciphertext
					// come after it.
					keyId = ByteOrderConverter.ToInt16(encryptedChunkData, 0);
					keyIdSize = KeyIdSize;
					break;
				}

				case lz4EncryptedChunkSignature:
				{
					keyId = ByteOrderConverter.ToInt16(encryptedChunkData, 0);
					keyIdSize = KeyIdSize;
					break;
				}

				case parentDataChunkSignature:
				{
					// Parent chunks use key 0 and store no key ID, so the tag starts at offset 0.
					keyId = 0;
					keyIdSize = 0;
					break;
				}

				default:
				{
					// Signatures with no stored payload need no decryption and are simply marked
					// done.
					currentChunkDecrypted = true;
					return;
				}
			}

			// A key ID outside the loaded key list means a corrupt chunk or the wrong key list.
			if (keyId < 0 || keyId >= keyList.Count)
			{
				throw new InvalidDataException("Invalid key ID: " + keyId);
			}

			// Compute the hash for IV
			int infoCount = StoreChunkInfo(dataForIV, 0, currentChunk.Signature, currentChunk.UncompressedSize, currentChunk.CompressedSize);
			// Using the virtual offset (chunk offset plus StartVirtualOffset) lets a stream whose
			// chunks were encrypted at shifted positions decrypt correctly.
			ByteOrderConverter.ToBytes(currentChunk.UncompressedOffset + StartVirtualOffset, dataForIV, infoCount);

			// The 16-byte MD5 of info plus offset becomes the IV.
			EvpMd5.ComputeHashStatic(dataForIV, 0, infoCount + 8, HashForIV, 0);
			CheckCompressedChunkDataCapacity(currentChunk.CompressedSize);
			try
			{
				EvpAesGcm.Decrypt(keyList[keyId], HashForIV, 0,
					encryptedChunkData, keyIdSize,
					encryptedChunkData, keyIdSize + TagSize,
					currentChunk.CompressedSize,
					compressedChunkData, 0);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				// Rethrown with a message naming corrupt chunk data, keeping the original as the
				// inner exception.
				throw new System.Security.Cryptography.CryptographicException("Chunk data is corrupt", ex);
			}

			currentChunkDecrypted = true;
		}

		/// <summary>
		/// The pooled buffer may be replaced by a larger one; Close returns whatever buffer the
		/// field holds at that time.
		/// </summary>
		private void CheckEncryptedChunkDataCapacity(int encryptedSize)
		{
			GCUtils.BufferManager.TakeBuffer(ref encryptedChunkData, encryptedSize);
		}

		private void CheckCompressedChunkDataCapacity(int compressedSize)
		{
			GCUtils.BufferManager.TakeBuffer(ref compressedChunkData, compressedSize);
		}

		private void CheckCurrentChunkDataCapacity(int uncompressedSize)
		{
			GCUtils.BufferManager.TakeBuffer(ref currentChunkData, uncompressedSize);
		}

		#endregion


		#region Seek related methods

		/// <summary>
		/// Moves to an uncompressed position. It tries, in order, the current chunk, the chunk
		/// right after it, a binary search of a complete index, and a linear scan that reads
		/// further chunk headers. A target that cannot be found leaves the position unchanged and
		/// restores the inner stream.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			long seekPosition;
			switch (origin)
			{
				case SeekOrigin.Begin:
				{
					seekPosition = offset;
					break;
				}
				case SeekOrigin.Current:
				{
					seekPosition = position + offset;
					break;
				}
				case SeekOrigin.End:
				{
					// SeekOrigin.End may need a full header scan through Length.
					seekPosition = Length + offset;
					break;
				}
				default:
				{
					throw new ArgumentOutOfRangeException(nameof(origin));
				}
			}

			// No requested change
			if (seekPosition == position)
			{
				return position;
			}

			long seekDelta = seekPosition - position;

			// Seek within the same block
			if (currentChunk != null && currentChunkDecompressed && currentChunk.UncompressedOffset <= seekPosition && seekPosition < currentChunk.UncompressedOffsetEnd)
			{
				// Fast path inside the decompressed current chunk, with no I/O on the inner
				// stream. For a chunk at 65536 of size 65536, seeking to 70000 sets the head to
				// 4464.
				long newHead = seekPosition - currentChunk.UncompressedOffset;

				long delta = newHead - currentChunkHead;

				currentChunkHead = newHead;

				// For parent chunks the parent stream has to follow the new head.
				currentChunkDataStream?.SeekExactly(currentChunkDataStreamStartOffset + newHead);

				if (logger.IsTraceEnabled)
				{
					logger.Trace("Seeked {0} bytes within current chunk from position {1} to {2} (delta {3})", delta, position, seekPosition, seekDelta.ToSizeString(true));
				}

				return position = seekPosition;
			}

			// Checked only after the fast path, so a stream that cannot seek can still move within
			// its current decompressed chunk.
			if (!CanSeek)
			{
				throw new NotSupportedException("Chunked compression streams can only be seeked if the inner stream is seekable");
			}

			Stream innerStream = VerifyStreamIsOpen();

			long origStreamOffset = innerStream.Position;

			// An empty index is seeded with the first chunk so the searches below have something
			// to work with.
			if (index.Count == 0)
			{
				currentChunk = LoadNextChunkInfo();
				if (currentChunk == null)
				{
					return position;
				}

				indexOfCurrentChunkInChunkIndex = 0;
				index.Add(currentChunk);
			}

			ChunkInfo newChunk = null;

			// Common case of reading blocks consecutively
			if (0 < indexOfCurrentChunkInChunkIndex && indexOfCurrentChunkInChunkIndex < (index.Count - 1))
			{
				// Tried only when the current index is above zero and is not the last entry.
				newChunk = index[indexOfCurrentChunkInChunkIndex + 1];
				if (newChunk.UncompressedOffset <= seekPosition && seekPosition < newChunk.UncompressedOffsetEnd)
				{
					indexOfCurrentChunkInChunkIndex++;
				}
				else
				{
					newChunk = null;
				}
			}

			// Try binary-search if the index is complete
			if (newChunk == null && indexLoadedCompletely)
			{
				// The search key uses itself as comparer, matching entries by uncompressed offset.
				var searchKey = new ChunkInfo { UncompressedOffset = seekPosition };
				int binaryIndex = index.BinarySearch(searchKey, searchKey);

				// No exact match was found
				if (binaryIndex < 0)
				{
					// With no exact match this gives the last chunk that starts before the target.
					// For starts 0, 100, 200 and a target of 150, ~index is 2, so the chunk at 100
					// is used.
					binaryIndex = ~binaryIndex - 1;
				}

				if (0 <= binaryIndex && binaryIndex < index.Count)
				{
					newChunk = index[binaryIndex];
					if (newChunk.UncompressedOffset <= seekPosition && seekPosition < newChunk.UncompressedOffsetEnd)
					{
						indexOfCurrentChunkInChunkIndex = binaryIndex;
					}
					else if (binaryIndex < index.Count - 1)
					{
						// If that chunk ends before the target, the next chunk is checked too.
						newChunk = index[binaryIndex + 1];
						if (newChunk.UncompressedOffset <= seekPosition && seekPosition < newChunk.UncompressedOffsetEnd)
						{
							indexOfCurrentChunkInChunkIndex = binaryIndex + 1;
						}
						else
						{
							newChunk = null;
						}
					}
					else
					{
						newChunk = null;
					}
				}
			}

			// Find a new chunk containing the position
			if (newChunk == null)
			{
				// Linear scan that extends a partial index by reading further chunk headers until
				// one covers the target or the stream ends.
				for (int i = 0; i < index.Count; i++)
				{
					newChunk = index[i];
					if (newChunk.UncompressedOffset <= seekPosition && seekPosition < newChunk.UncompressedOffsetEnd)
					{
						indexOfCurrentChunkInChunkIndex = i;
						break;
					}

					// If we're at the end of the index, read new blocks until we find the block
					if (i == index.Count - 1)
					{
						if (!indexLoadedCompletely)
						{
							// Points the reader right after the last indexed chunk so
							// LoadNextChunkInfo returns the one that follows.
							nextChunkUncompressedOffset = newChunk.UncompressedOffsetEnd;
							nextChunkCompressedOffset = newChunk.CompressedOffsetEnd;

							ChunkInfo chunkInfo = LoadNextChunkInfo();
							if (chunkInfo != null)
							{
								index.Add(chunkInfo);
								continue;
							}
						}

						// Seeking exactly to the end of the block if it's the last block should just advance the stream
						// Never mind what position we're in if we're doing that also
						if (newChunk.UncompressedOffsetEnd == seekPosition)
						{
							// A target at the exact end of the last chunk is accepted. Position is
							// set there and the reader is pointed after that chunk, so the next
							// Read loads whatever follows.
							currentChunkDataStream?.SeekExactly(currentChunkDataStreamStartOffset + newChunk.UncompressedSize);

							position = seekPosition;
							nextChunkUncompressedOffset = newChunk.UncompressedOffsetEnd;
							nextChunkCompressedOffset = newChunk.CompressedOffsetEnd;

							return position;
						}

						// Otherwise: Couldn't find a block, unclear what to do here
						// Garbage in, ...
						newChunk = null;
						break;
					}
				}
			}

			// Successfully found a block -- load it and seek within it
			if (newChunk != null)
			{
				long newStreamOffset = newChunk.CompressedOffset;

				// Only switch chunks if we have to
				if (currentChunk == null || newStreamOffset != currentChunk.CompressedOffset)
				{
					// A different chunk is selected and its data is loaded lazily; endOfStream is
					// cleared because seeking back reopens the stream.
					endOfStream = false;
					nextChunkUncompressedOffset = newChunk.UncompressedOffsetEnd;
					nextChunkCompressedOffset = newChunk.CompressedOffsetEnd;

					currentChunk = newChunk;
					currentChunkDecompressed = false;
					currentChunkLoaded = false;
				}

				long delta = seekPosition - newChunk.UncompressedOffset;

				// Mid-chunk -> decompress the block
				if (delta > 0)
				{
					// Decompress the chunk
					if (!currentChunkDecompressed)
					{
						// A target inside the chunk needs the decompressed bytes now so the head
						// can index them.
						DecompressCurrentChunk();
					}

					currentChunkHead = delta;

					currentChunkDataStream?.SeekExactly(currentChunkDataStreamStartOffset + delta);
				}
				// Seeking exactly to the start of the block -> forget everything the current block knows
				else
				{
					// A target at the chunk start defers all loading to the next Read.
					currentChunkHead = 0;
					currentChunkDecompressed = currentChunkLoaded = false;
					currentChunkDataStream = null;
				}

				position = seekPosition;

				if (logger.IsTraceEnabled)
				{
					logger.Trace("Seeked to position {0} (delta {1})", position, seekDelta.ToSizeString(true));
				}

				return position;
			}

			// Otherwise: Stream target not found, position within index unknown. Restore position.
			if (origStreamOffset != innerStream.Position)
			{
				// The inner stream is moved back to where it was before the search. The
				// uncompressed position is unchanged and no exception is thrown.
				innerStream.SeekExactly(origStreamOffset);
				logger.Debug("Seeked back to inner position {0}", origStreamOffset);
			}

			return position;
		}

		#endregion


		/// <summary>
		/// Reads the version byte and the key list from the inner stream's current position. It
		/// records where the first chunk record begins.
		/// </summary>
		private void ReadHeader(byte[] key)
		{
			Stream innerStream = VerifyStreamIsOpen();
			// The start position is only recorded on seekable streams; later absolute seeks add
			// offsets to it.
			if (innerStream.CanSeek)
			{
				innerStreamStartPosition = innerStream.Position;
			}

			version = innerStream.ReadUInt8();
			if (version != supportedVersion)
			{
				throw new InvalidDataException("Unsupported chunked compression stream version: " + version);
			}

			// LoadFromStream's return value is taken as the key list's byte length. Together with
			// the version byte it gives the first chunk's distance from the start.
			firstChunkCompressedOffset = 1 + Renvinex.Utilities.Cryptography.KeyList.LoadFromStream(innerStream, key, keyList);

			nextChunkUncompressedOffset = 0;
			nextChunkCompressedOffset = 0;
		}

		/// <summary>
		/// Reads the next chunk header and returns it with its offsets filled in, or null at the
		/// end marker.
		/// </summary>
		private ChunkInfo LoadNextChunkInfo()
		{
			Stream innerStream = VerifyStreamIsOpen();

			// Position
			if (innerStream.CanSeek)
			{
				// On non-seekable streams the header is read from the current position, so
				// payloads must already have been consumed.
				innerStream.SeekExactly(innerStreamStartPosition + firstChunkCompressedOffset + nextChunkCompressedOffset);
			}

			ChunkInfo chunkInfo = new ChunkInfo();
			bool result = LoadChunkInfo(innerStream, TempBuffer, chunkInfo);
			// The end marker sets both flags, so Read stops and Seek trusts the index for binary
			// search.
			if (!result)
			{
				endOfStream = true;
				indexLoadedCompletely = true;
				return null;
			}

			// Offsets come from the running counters, which then move past this chunk.
			chunkInfo.UncompressedOffset = nextChunkUncompressedOffset;
			chunkInfo.CompressedOffset = nextChunkCompressedOffset;

			nextChunkUncompressedOffset = chunkInfo.UncompressedOffsetEnd;
			nextChunkCompressedOffset = chunkInfo.CompressedOffsetEnd;

			// Length only grows here, so a larger value from SetLength is kept.
			if (!length.HasValue || length < nextChunkUncompressedOffset)
			{
				length = nextChunkUncompressedOffset;
			}

			return chunkInfo;
		}


		/// <summary>
		/// Does nothing once the index is complete; otherwise it rebuilds the index by scanning.
		/// </summary>
		private void EnsureIndexIsLoadedCompletely()
		{
			if (!indexLoadedCompletely)
			{
				LoadIndexViaChunks();
			}
		}

		/// <summary>
		/// Rebuilds the whole index by reading every chunk header from the first chunk. It then
		/// restores the inner position and reader state so reading can continue unchanged.
		/// </summary>
		private void LoadIndexViaChunks()
		{
			Stream innerStream = VerifyStreamIsOpen();

			// The scan moves the inner stream, so seeking is required.
			if (!CanSeek)
			{
				throw new NotSupportedException("Stream does not support seeking");
			}

			// Remember our old position and state machine settings
			long pos = innerStream.Position;
			// These counters and the end flag are saved because LoadNextChunkInfo changes them
			// during the scan.
			long currentNextChunkUncompressedOffset = nextChunkUncompressedOffset;
			long currentNextChunkCompressedOffset = nextChunkCompressedOffset;
			bool currentEndOfStream = endOfStream;

			// Rewind until we encounter the EOF of the stream
			innerStream.SeekExactly(innerStreamStartPosition + firstChunkCompressedOffset);

			// Counters are reset so offsets are computed from the first chunk, and the old partial
			// index is discarded.
			nextChunkUncompressedOffset = 0;
			nextChunkCompressedOffset = 0;
			index.Clear();

			ChunkInfo chunkInfo;
			while ((chunkInfo = LoadNextChunkInfo()) != null)
			{
				index.Add(chunkInfo);
			}

			// Revert position
			innerStream.Position = pos;
			// The end marker was reached, so the index now covers every chunk.
			indexLoadedCompletely = true;

			// Revert state machine
			nextChunkUncompressedOffset = currentNextChunkUncompressedOffset;
			nextChunkCompressedOffset = currentNextChunkCompressedOffset;
			endOfStream = currentEndOfStream;
		}
	}
}
