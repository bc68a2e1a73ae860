namespace Garmevan.StoragePlatform.Indexing.Payload
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Renvinex.StoragePlatform.Indexing;
	using Renvinex.Utilities;
	using Renvinex.Utilities.Compression;
	using Renvinex.Utilities.Cryptography;
	using Renvinex.Utilities.Cryptography.OpenSSL;
	using Renvinex.Utilities.FileSystem;
	using Renvinex.Utilities.Streams;
	using Renvinex.Utilities.Strings;

	/// <summary>
	/// The payload index assists in accessing entries stored in <see cref="PayloadWriter"/>.
	/// </summary>
	public class PayloadIndex : IDisposable
	{
		/// <summary>
		/// Both ReadHeaders and the Version property compare against this, so an index written with
		/// any other version is refused when read.
		/// </summary>
		private const int VERSION = 8;
		private const long PAYLOAD_INDEX_SIGNATURE = 0x413550490D0A1A0A;
		/// <summary>
		/// Record layout: type byte, container ID at bytes 1 to 2, offset at 3 to 10, chunk length
		/// at 11 to 18, and the low CRC byte at 19, which gives 20 bytes.
		/// </summary>
		private const int RECORD_SIZE = 20;

        /// <summary>
        /// Index offset where the records start. 
        /// </summary>
        private readonly long headerOffset;
        /// <summary>
        /// The index is either read or written, never both; each public method rejects the mode it
        /// does not support.
        /// </summary>
        private readonly bool readMode;
        private readonly FileStream stream;

        private Guid guid;
        private int version;

        private readonly Dictionary<int, PayloadReader> payloadReaders = new Dictionary<int, PayloadReader>();
        /// <summary>
        /// Starts at -1 so that item 0 needs no padding, and item IDs must rise strictly so each
        /// one maps to a fixed record slot.
        /// </summary>
        private int prevItemId = -1;
        private readonly byte[] entryBuffer = new byte[RECORD_SIZE];
        /// <summary>
        /// The array is static and shared, so every instance sets byte 0 to the Padding type again
        /// in its constructor.
        /// </summary>
        private static readonly byte[] paddingEntry = new byte[RECORD_SIZE];

		/// <summary>
		/// The public constructor.
		/// </summary>
		/// <param name="path">The path to the snapshot.</param>
		/// <param name="key">The index decryption key.</param>
		/// <param name="read">Open index in read or write mode.</param>
		/// <param name="allowPartialContainers">Load partial containers.</param>
		public PayloadIndex(
            string path,
            byte[] key = null,
            bool read = false,
            bool allowPartialContainers = true)
        {
            paddingEntry[0] = (byte)PayloadEntryType.Padding;
            this.readMode = read;

            // The file name up to the first dot must parse as a GUID, otherwise the Guid
            // constructor throws a FormatException.
            var fileName = Path.GetFileName(path).Split('.')[0];
            guid = new Guid(fileName);

            if (this.readMode)
            {
                // A missing index file is not an error; stream stays null and GetReferenceEntry
                // then returns null for every item.
                if (!System.IO.File.Exists(path))
                {
                    stream = null;
                    return;
                }

                stream = path.ReadUncachedFile();
				
                try
                {
				ReadHeaders();

                // Captured after the header so that record N sits at headerOffset + N * 20.
                headerOffset = stream.Position;

                // Containers are opened only in read mode, and they are looked up in the same
                // directory as the index.
                LoadPayloadContainers(path, key, allowPartialContainers);
                }
                catch
                {
                    Dispose();
                    throw;
                }
                return;
            }

			// non-read mode
            stream = path.CreateUncachedFile();
            WriteHeaders();
            headerOffset = stream.Position;
        }
		
		/// <summary>
		/// Gets the ID of the index.
		/// </summary>
		public Guid Guid
		{
			get { return guid; }
		}
		
		/// <summary>
		/// Gets the version of the payload index.
		/// </summary>
		public int Version
		{
			get { return readMode ? version : VERSION; }
		}

		/// <summary>
		/// Dispose payload index.
		/// </summary>
		public void Dispose()
        {
			// Only the writer appends the End marker; a read-mode index must not modify its file.
			if (!readMode)
			{
				// Write the end-marker
				stream.WriteByte((byte)PayloadEntryType.End);
			}

			foreach (var container in payloadReaders)
            {
                container.Value.Dispose();
            }
			
			// The null check covers read mode with a missing file, where no stream was opened.
			stream?.Close();
		}

        private void LoadPayloadContainers(string path, byte[] key, bool allowPartialContainers)
        {
            var directoryOfPathFile = Path.GetDirectoryName(path);

            var paths = Storage.FileSystem
                .GetEntries(directoryOfPathFile, default(ReturnDirectories), SearchOption.TopDirectoryOnly)
                .Where(file => file.ExtensionIs(".pc"));

            foreach (var p in paths)
            {
                var payloadReader = new PayloadReader(p.FullPath, key);
                // Only .pc files carrying the container signature are registered; .pd payloads in
                // the folder are opened and then skipped.
                if (payloadReader.Magic == PayloadReader.PAYLOAD_SIGNATURE_A5PC)
                {
                    // Partial containers are refused only when the caller asks for that.
                    if (!allowPartialContainers && payloadReader.PayloadType == PayloadType.Partial)
                    {
                        payloadReader.Dispose();
                        throw new Exception("Partial backups are not supported");
                    }

                    // Dictionary.Add throws if two containers share an ID, so duplicates stop
                    // loading instead of one silently shadowing the other.
                    payloadReaders.Add(payloadReader.ContainerId, payloadReader);
                }
                else
                {
                    payloadReader.Dispose();
                }
            }
        }

        private void WriteHeaders()
        {
            stream.WriteUInt64(PAYLOAD_INDEX_SIGNATURE);
            stream.WriteInt32(VERSION);
			stream.WriteGuid(guid);
		}

        private void ReadHeaders()
        {
            var signature = stream.ReadInt64();
            if (signature != PAYLOAD_INDEX_SIGNATURE)
            {
                throw new InvalidDataException($"Unsupported file type: {signature:x}");
            }

            version = stream.ReadInt32();
            // Version returns the field read from the file only in read mode, so the field is
            // assigned just before this check.
            if (Version != VERSION)
            {
                throw new InvalidDataException($"Unsupported payload index version: {Version:x}");
            }

            guid = stream.ReadGuid();
        }

		/// <summary>
		/// Add a reference entry to the payload index.
		/// </summary>
		/// <param name="itemId">The ID of the item to add.</param>
		/// <param name="containerId">The ID to add.</param>
		/// <param name="offset">The offst to add.</param>
		/// <param name="chunkStreamLength">The chunk stream length to add.</param>
		public void AddReferenceEntry(int itemId, short containerId, long offset, long chunkStreamLength)
        {
            if (readMode)
                throw new NotSupportedException("Cannot write when in read-only mode.");

            // Equal or lower IDs would overwrite or misplace a slot, because the record position
            // is derived from the item ID.
            if (prevItemId >= itemId)
                throw new ArgumentException(string.Format("Unexpected itemId {0}, expected {1} or greater", itemId, prevItemId+1), nameof(itemId));

            // Fill any gaps with padding entries
            while (prevItemId < itemId - 1)
            {
                // For example, after item 2, adding item 5 writes padding for items 3 and 4, so
                // item 5 lands at slot 5.
                stream.Write(paddingEntry, 0, RECORD_SIZE);
                ++prevItemId;
            }
            prevItemId = itemId;
			
			// Store container ID, offset and chunk stream length
			entryBuffer[0] = (byte)PayloadEntryType.Data;
			ByteOrderConverter.ToBytes(containerId, entryBuffer, 1);
			ByteOrderConverter.ToBytes(offset, entryBuffer, 3);
			ByteOrderConverter.ToBytes(chunkStreamLength, entryBuffer, 11);
			
			// Calculate and store checksum
			uint crc = entryBuffer.ToCrc(1, 18);
            // Only the low 8 bits of the CRC are stored, which fit the single remaining byte.
            entryBuffer[19] = (byte)(crc & 0xFF);
			
			stream.Write(entryBuffer, 0, RECORD_SIZE);
        }

        /// <summary>
	    /// Gets a payload reference entry at an individual item position.
	    /// </summary>
	    /// <param name="itemId">The ID of the item to get.</param>
		/// <returns></returns>
		public PayloadReferenceEntry GetReferenceEntry(int itemId)
		{
		    if (!readMode)
		        throw new NotSupportedException("Cannot read when in write-only mode.");
		    if (stream == null)
		        return null;
		    try
		    {
		        // The cast to long keeps large item IDs from overflowing int before the
		        // multiplication by the record size.
		        long pos = (long)itemId * RECORD_SIZE + headerOffset;
		        if (stream.Seek(pos, SeekOrigin.Begin) != pos)
		        {
		            return null;
		        }
		        // A short read means the item lies beyond the last written record.
		        if (stream.ReadGreedy(entryBuffer, 0, RECORD_SIZE) < RECORD_SIZE)
		        {
		            return null;
		        }
		        byte recType = entryBuffer[0];
		        // Padding, End, and any other type byte all count as "no entry" for this item.
		        if (recType != (byte)PayloadEntryType.Data)
		        {
		            return null;
		        }

		        short containerId = ByteOrderConverter.ToInt16(entryBuffer, 1);
		        long offset = ByteOrderConverter.ToInt64(entryBuffer, 3);
		        long chunkStreamLength = ByteOrderConverter.ToInt64(entryBuffer, 11);

		        // This rewrites the bytes just read with the same value, so the checksum below is
		        // computed over the buffer as stored.
		        ByteOrderConverter.ToBytes(chunkStreamLength, entryBuffer, 11);
		        uint crc = entryBuffer.ToCrc(1, 18);
		        if (entryBuffer[19] != (byte)(crc & 0xFF))
		        {
		            // A checksum mismatch throws instead of returning null, so corruption is kept
		            // distinct from an absent item.
		            throw new InvalidDataException("Invalid checksum found for entry " + itemId);
		        }

				return new PayloadReferenceEntry(containerId, offset, chunkStreamLength);
		    }
		    catch (IOException)
		    {
		        // IO errors are passed on so they are not mistaken for a missing item.
		        throw;
		    }
		}
		
		/// <summary>
		/// Get the payload entry at an individual item position.
		/// </summary>
		/// <param name="itemId">The ID of the item.</param>
		/// <returns></returns>
		public DataPayloadEntry GetPayloadEntry(int itemId)
        {
            PayloadReferenceEntry entry = GetReferenceEntry(itemId);
            // A negative offset is treated as an absent item, just like a missing record.
            if (entry == null || entry.Offset < 0)
            {
                return null;
            }

            if (!payloadReaders.TryGetValue(entry.ContainerId, out var payloadReader))
            {
                throw new InvalidDataException($"Could not load payload container with id {entry.ContainerId}");
            }

            // The length from the index lets SkipChunks seek past the data without decompressing
            // it.
            return payloadReader.GetEntryAt(entry.Offset, entry.ChunkStreamLength);
        }
    }

    /// <summary>
    /// A reader for a native payload. A native payload is a custom variation of the
    /// <see cref="ChunkedZipArchive"/> format.
    /// </summary>
    /// <seealso cref="PayloadWriter"/>
    public class PayloadReader : IDisposable
    {
		/// <summary>
		/// Payload signature to use (when the type is a generation data payload).
		/// </summary>
        public const long PAYLOAD_SIGNATURE_A5PD = 0x413550440D0A1A0A;

		/// <summary>
		/// Payload signature to use (when the type is a container payload).
		/// </summary>
        public const long PAYLOAD_SIGNATURE_A5PC = 0x413550430D0A1A0A;

        /// <summary>
        /// The snapshot version of the payload.
        /// </summary>
        private const int SNAPSHOT_VERSION = 8;

        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly bool leaveStreamOpen;
        private readonly bool strictMode;
        /// <summary>
        /// Set to -1 when no seek is pending; GetEntries consumes it and offsetOfNextEntry after
        /// each yielded entry.
        /// </summary>
        private long seekTo = -1;
        private long? offsetOfNextEntry;
        private byte[] encryptedData;

		/// <summary>
		/// Initializes a new instance of the <see cref="PayloadReader"/> class from a path.
		/// </summary>
		/// <param name="path">The path to use.</param>
		/// <param name="encryptionKey">The encryption key to use.</param>
		public PayloadReader(string path, byte[] encryptionKey) :
			this(path.ReadFile(FileShare.ReadWrite).AsyncRead(),
				false,
				encryptionKey,
				true)
		{
		}

		/// <summary>
		/// Create a new payload reader. The constructor reads the header unless
		/// specified otherwise.
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		/// <param name="leaveStreamOpen">True to leave stream open, otherwise false.</param>
		/// <param name="encryptionKey">The decryption key to use.</param>
		/// <param name="readHeader">True to automatically read the header, otherwise false.</param>
		/// <param name="strictMode">True present an error if premature end of file is found, otherwise false.</param>
		public PayloadReader(Stream stream, bool leaveStreamOpen, byte[] encryptionKey, bool readHeader = true, bool strictMode = false)
        {
            // The two-argument constructor passes the key straight through, so a null key fails
            // here even for readers opened only to inspect the header.
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            Key = encryptionKey ?? throw new ArgumentNullException(nameof(encryptionKey));
            this.leaveStreamOpen = leaveStreamOpen;
            this.strictMode = strictMode;

            if (readHeader)
                ReadHeader();
        }

		/// <summary>
		/// Gets the stream containing the data.
		/// </summary>
        public Stream Stream { get; }
		
		/// <summary>
		/// Gets or sets the payload files to use.
		/// </summary>
        public Dictionary<int, PayloadReader> PayloadFiles { get; set; }
		
		/// <summary>
		/// Gets the magic number for the payload file.
		/// </summary>
        public long Magic { get; private set; }
		
		/// <summary>
		/// Gets the version of the payload file.
		/// </summary>
        public int Version { get; private set; }
		
		/// <summary>
		/// Gets the guid to use for referencing the index.
		/// </summary>
        public Guid Guid { get; private set; }
		
		/// <summary>
		/// Gets the ID of the container being read.
		/// </summary>
        public int ContainerId { get; private set; }
		
		/// <summary>
		/// Gets or sets the type of payload.
		/// </summary>
        public PayloadType PayloadType { get; set; }
		
		/// <summary>
		/// Gets the key used to decrypt the package.
		/// </summary>
        public byte[] Key { get; }

		/// <summary>
		/// Clean up resources.
		/// </summary>
		public void Dispose()
        {
            if (!leaveStreamOpen)
            {
                Stream.Close();
            }

            if (PayloadFiles == null)
            {
                return;
            }
			
			// The readers are collected and the dictionary is cleared before disposing them, so a
			// reader reachable twice is not disposed through a modified collection.
			List<PayloadReader> readers = PayloadFiles.Select(payloadFile => payloadFile.Value)
                .Where(reader => reader != null)
                .ToList();

			PayloadFiles.Clear();
			
			readers.ForEach(reader => reader.Dispose());
        }

		/// <summary>
		/// Gets all payload entries in the stream.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<PayloadEntry> GetEntries()
		{
			PayloadEntry payloadEntry;

			while ((payloadEntry = ReadNextEntry()) != null)
			{
				yield return payloadEntry;

				// A pending seekTo wins and also drops any offsetOfNextEntry, so the two
				// repositionings never both apply.
				if ( seekTo > -1 )
				{
					Stream.Position = seekTo;

					seekTo = -1;
					offsetOfNextEntry = null;
				}

				if (offsetOfNextEntry != null)
				{
					Stream.Position = offsetOfNextEntry.Value;
					offsetOfNextEntry = null;
				}
			}
		}

		/// <summary>
		/// Gets a payload entry at a specific location. The offset must point to the start of the file
		/// and must not point to a padding, heartbeat, thumbprint or cancel entry.
		/// </summary>
		/// <param name="offset">The offset to get.</param>
		/// <param name="chunkLength">The length of the chunk.</param>
		/// <returns></returns>
		public DataPayloadEntry GetEntryAt(long offset, long chunkLength)
        {
            if (!Stream.CanSeek)
            {
                throw new InvalidOperationException("Payload references are only supported in seekable streams");
            }

            Stream.Position = offset;
            // Heartbeats are not requested, so they are skipped; any non-data entry at the offset
            // gives null.
            if (!(ReadNextEntry(false) is DataPayloadEntry payloadFile))
            {
                return null;
            }

            payloadFile.ChunkStreamLength = chunkLength;
            return payloadFile;
        }

		/// <summary>
		/// Read the next payload entry from the stream if any.
		/// </summary>
		/// <param name="returnHeartbeats">Whether to include heartbeats in payload entries.</param>
		/// <returns></returns>
        public PayloadEntry ReadNextEntry(bool returnHeartbeats = false)
        {
            // The loop only repeats when a heartbeat is skipped; every other case returns or
            // throws.
            while (true)
            {
                logger.Trace("Reading next payload entry");

                // Look for beginning of payload entry
                int type = Stream.ReadByte();
                switch (type)
                {
                    case (int)PayloadEntryType.Padding:
                        // Padding - skip the rest of the record
                        logger.Trace("Payload entry read: Padding");
                        // The remaining 19 bytes of a 20-byte index record are consumed, so this
                        // is the same padding record that PayloadIndex writes.
                        Stream.ReadBytes(19);
                        return new MissingPayloadEntry();

                    case (int)PayloadEntryType.Full:
                    // The outer byte only marks small versus normal; the second byte, read in
                    // ReadPayloadEntry, chooses between Full, Patch and Missing.
                    case (int)PayloadEntryType.Small:
                        bool isSmallFile = type == (int)PayloadEntryType.Small;

                        // File, read file ID
                        int fileId = Stream.ReadInt32();
                        logger.Trace("Payload entry read: Data, small = {0}, item ID = {1}", isSmallFile, fileId);
                        return ReadPayloadEntry(fileId, isSmallFile);

                    case (int)PayloadEntryType.Thumbprint:
                        // Thumbprint
                        logger.Trace("Payload entry read: Thumbprint");
                        Thumbprint thumbprint = DecryptThumbprint();
                        return new ThumbprintPayloadEntry(thumbprint);

                    case (int)PayloadEntryType.Heartbeat:
                        logger.Trace("Payload entry read: Heartbeat");

                        if (returnHeartbeats)
                            return new HeartbeatPayloadEntry();

                        break;

                    case (int)PayloadEntryType.Cancel:
                        logger.Trace("Payload entry read: Cancel");
                        // Cancel ends enumeration in the same way as End or end of stream, so
                        // callers cannot tell them apart by the return value.
                        return null;

                    case (int)PayloadEntryType.Progress:
                        long currentPosition = Stream.ReadInt64();
                        int currentFileCount = Stream.ReadInt32();
                        long totalSize = Stream.ReadInt64();
                        int totalFileCount = Stream.ReadInt32();

                        logger.Trace("Payload entry read: Current ({0} bytes, {1} files), Total ({2} bytes, {3} files)",
                            currentPosition, currentFileCount, totalSize, totalFileCount);

                        return new ProgressPayloadEntry(currentPosition, currentFileCount, totalSize, totalFileCount);

                    case -1:
                        // In non-strict mode a truncated payload simply ends, as it would with an
                        // End marker.
                        if (strictMode)
                            throw new EndOfStreamException("Unexpected end of payload stream");
                        logger.Trace("Payload entry not read: End of stream");
                        return null;

                    case (int)PayloadEntryType.End:
                        logger.Trace("Payload entry read: End");
                        return null;

                    default:
                        // The position is reported only when the stream can give it; -1 means it
                        // is unknown.
                        long pos = Stream.CanSeek ? Stream.Position : -1;
                        throw new InvalidDataException("Unknown payload entry type {0} at offset {1}".FormatWith(type, pos));
                }
            }
        }
		
		private void ReadHeader()
        {
			long header = Stream.ReadInt64();

			if (header != PAYLOAD_SIGNATURE_A5PD && header != PAYLOAD_SIGNATURE_A5PC)
			{
				throw new InvalidDataException($"Unsupported file type: {header:x}");
			}

			Version = Stream.ReadInt32();
			if (Version != SNAPSHOT_VERSION)
			{
				throw new InvalidDataException($"Unsupported payload version: {Version:x}");
			}

			// PD payloads carry the index GUID and PC containers a 16-bit container ID, so only
			// one of Guid or ContainerId is set.
			if (header == PAYLOAD_SIGNATURE_A5PD)
			{
				this.Magic = PAYLOAD_SIGNATURE_A5PD;
				Guid = Stream.ReadGuid();
			}
			else
			{
				this.Magic = PAYLOAD_SIGNATURE_A5PC;
				ContainerId = Stream.ReadInt16();
			}

			// 0 means Full and 1 means Partial, the same mapping WritePayloadType uses.
			byte payloadType = Stream.ReadUInt8();
			switch (payloadType)
			{
				case 0:
					this.PayloadType = PayloadType.Full;
					break;

				case 1:
					this.PayloadType = PayloadType.Partial;
					break;

				default:
					throw new InvalidDataException($"Invalid payload type: {payloadType}");
			}
        }

        private PayloadEntry ReadPayloadEntry(int itemId, bool isSmallFile)
        {
            var entryType = Stream.ReadByte();

            switch (entryType)
            {
                case -1:
                    if (strictMode)
                        throw new EndOfStreamException("Unexpected end of payload stream");
                    return null;

                case (int)PayloadEntryType.Patch:
                    // Patch
                    var prePatchThumbprint = DecryptThumbprint();
                    return new DataPayloadEntry(Key, Stream, itemId, PayloadEntryType.Patch,
                        isSmallFile, prePatchThumbprint);

                case (int)PayloadEntryType.Full:
                    // Full
                    return new DataPayloadEntry(Key, Stream, itemId, PayloadEntryType.Full,
                        isSmallFile, Thumbprint.Empty);

                case (int)PayloadEntryType.Missing:
                    // Missing
                    return new DataPayloadEntry(Key, System.IO.Stream.Null, itemId, PayloadEntryType.Missing,
                        isSmallFile, Thumbprint.Empty);

                default:
                    throw new InvalidDataException(
                        "Unkown payload type {0} with stream offset={1}".FormatWith(entryType, Stream.Position));
            }
        }

        private Thumbprint DecryptThumbprint()
        {
            // The buffer is reused across thumbprints and only grows, which avoids allocating for
            // each entry.
            if (encryptedData == null)
            {
                // 1-byte length + 28-byte IV/CRC + max 40 bytes
                encryptedData = new byte[69];
            }

            // Get length
            Stream.ReadBuffer(encryptedData, 0, 1);
            var dataLength = encryptedData[0];

            // Expand buffer if needed
            var totalDataLength = 28 + dataLength;

            if (encryptedData.Length < totalDataLength)
                Array.Resize(ref encryptedData, totalDataLength);

            // This overwrites the length byte; the data starts at offset 0, with the IV at 0 to
            // 11, the tag at 12 to 27, and the ciphertext from 28 on.
            Stream.ReadBuffer(encryptedData, 0, totalDataLength);

            var decryptedData = new byte[dataLength];
            try
            {
                EvpAesGcm.Decrypt(Key, encryptedData, 0, encryptedData, 12, encryptedData, 28, dataLength, decryptedData, 0);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new System.Security.Cryptography.CryptographicException("Thumbprint data is corrupt", e);
            }

            // Transform data into original format
            // [size 8][compound hash info 1][default hash][necessary hash]
            var hashInfo = decryptedData[8];
            // The low nibble of the hash info byte selects the algorithm, and only CRC64 is
            // accepted.
            if ((byte)(hashInfo & 0xF) != (byte)ThumbprintHashAlgorithm.Crc64)
            {
                throw new ArgumentOutOfRangeException("Invalid thumbprint type: " + hashInfo);
            }

            // The 8 size bytes are parked in the scratch buffer, because the hashes are shifted
            // down in place next.
            Buffer.BlockCopy(decryptedData, 0, encryptedData, 0, 8);
            // A fixed 32 hash bytes are moved, so this assumes the decrypted length is at least
            // 41.
            Buffer.BlockCopy(decryptedData, 9, decryptedData, 0, 32);
            // The result layout is hashes, then the info byte at 32, then the size at 33 to 40,
            // which is the reverse of the stored order.
            decryptedData[32] = hashInfo;
            Buffer.BlockCopy(encryptedData, 0, decryptedData, 33, 8);

            return new Thumbprint(decryptedData);
        }
    }
}
