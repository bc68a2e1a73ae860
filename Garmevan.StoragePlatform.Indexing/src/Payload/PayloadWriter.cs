namespace Garmevan.StoragePlatform.Indexing.Payload
{
	using System;
	using System.IO;
	using Renvinex.StoragePlatform.Indexing;
	using Renvinex.Utilities;
	using Renvinex.Utilities.Cryptography;
	using Renvinex.Utilities.Cryptography.OpenSSL;
	using Renvinex.Utilities.Streams;
	using Renvinex.Utilities.Strings;
	using GCUtils = Renvinex.Utilities.GCUtils;

	/// <summary>
	/// Writes native payloads. A native payload is a custom variation of the
	/// <see cref="ChunkedZipArchive"/> format.
	/// </summary>
	/// <remarks>
	/// To write an entry, call <see cref="AddFullEntry"/> or <see cref="AddPatchEntry"/>.
	/// Then a stream is returned that can be used for writing the payload data.
	/// </remarks>
	public class PayloadWriter : IDisposable
	{
		/// <summary>
		/// Payload signature to use (when the type is a generation data payload).
		/// </summary>
		public const long PAYLOAD_SIGNATURE_A5PD = 0x413550440D0A1A0A;
		
		/// <summary>
		/// Payload signature to use (when the type is a container payload).
		/// </summary>
		public const long PAYLOAD_SIGNATURE_A5PC = 0x413550430D0A1A0A;
		private const int VERSION = 8;

		/// <summary>
		/// The same key encrypts the thumbprints and is exposed through ContainerKey so the chunk
		/// data can be encrypted to match.
		/// </summary>
		private readonly byte[] containerKey;
		private readonly bool leaveStreamOpen;
		private readonly Stream stream;
		private State state;
		
		/// <summary>
		/// Payload writer constructor for path.
		/// </summary>
		/// <param name="path">The path to the payload.</param>
		/// <param name="indexId">The index ID to use.</param>
		/// <param name="encryptionKey">The encryption key.</param>
		/// <param name="payloadType">The type of the payload.</param>
		public PayloadWriter(string path, Guid indexId, byte[] encryptionKey, PayloadType payloadType = PayloadType.Full)
			: this(path.CreateUncachedFile(), false, indexId, encryptionKey, payloadType)
		{
		}

		/// <summary>
		/// Payload writer constructor for stream.
		/// </summary>
		/// <param name="stream">The stream to write the payload to.</param>
		/// <param name="leaveStreamOpen">Whether to leave the payload open.</param>
		/// <param name="indexId">The index ID to use.</param>
		/// <param name="encryptionKey">The encryption key.</param>
		/// <param name="payloadType">The type of the payload.</param>
		public PayloadWriter(Stream stream, bool leaveStreamOpen, Guid indexId, byte[] encryptionKey, PayloadType payloadType = PayloadType.Full)
		{
			this.stream = stream;
			this.leaveStreamOpen = leaveStreamOpen;
			this.containerKey = encryptionKey;

			WriteHeader_PD(indexId, payloadType);
			state = State.ExpectEntries;
		}

		/// <summary>
		/// Payload writer constructor by path (for use with containers - .pc).
		/// </summary>
		/// <param name="path">The path to the payload.</param>
		/// <param name="containerId">The container ID to use.</param>
		/// <param name="encryptionKey">The encryption key.</param>
		/// <param name="payloadType">The type of the payload.</param>
		public PayloadWriter(string path, int containerId, byte[] encryptionKey, PayloadType payloadType = PayloadType.Full)
			: this(path.CreateFile(), false, containerId, encryptionKey, payloadType)
		{
		}

		/// <summary>
		/// Payload writer constructor by stream (for use with containers - .pc).
		/// </summary>
		/// <param name="stream">The stream to write the payload to.</param>
		/// <param name="leaveStreamOpen">True to leave stream open, otherwise false.</param>
		/// <param name="containerId">The container ID to use.</param>
		/// <param name="encryptionKey">The encryption key.</param>
		/// <param name="payloadType">The type of the payload.</param>
		public PayloadWriter(Stream stream, bool leaveStreamOpen, int containerId, byte[] encryptionKey, PayloadType payloadType = PayloadType.Full)
		{
			this.stream = stream;
			this.leaveStreamOpen = leaveStreamOpen;
			this.containerKey = encryptionKey;

			WriteHeader_PC(containerId, payloadType);
			state = State.ExpectEntries;
		}

		/// <summary>
		/// Gets the current position of the payload stream.
		/// </summary>
		public long Position
		{
			get { return stream.Position; }
		}
		
		/// <summary>
		/// Gets the payload version.
		/// </summary>
		public static int Version
		{
			get { return VERSION; }
		}
		
		/// <summary>
		/// Gets the payload writer container key.
		/// </summary>
		public byte[] ContainerKey
		{
			get { return containerKey; }
		}
		
		/// <summary>
		/// Clean up any open resources.
		/// </summary>
		public void Dispose()
		{
			// The End marker is written only when no entry data is pending; disposing while in
			// ExpectData leaves the payload without one.
			if (state == State.ExpectEntries)
			{
				// Write the end-marker
				stream.WriteByte((byte)PayloadEntryType.End);
				// Truncation removes stale bytes left behind when RevertEntry moved back over data
				// that was already written.
				if (stream.CanSeek)
				{
					// Drop any data left after the end-marker
					stream.SetLength(stream.Position);
				}
			}

			if (!leaveStreamOpen)
				stream.Close();
		}

		/// <summary>
		/// Adds entry to the payload.
		/// </summary>
		/// <param name="itemId">The item ID.</param>
		/// <param name="isSmallFile">If true it is a small file.</param>
		/// <returns></returns>
		public Stream AddFullEntry(int itemId, bool isSmallFile = false)
		{
			VerifyState(State.ExpectEntries);
			// The outer byte marks small files, while the inner type byte below tells Full from
			// Patch.
			stream.WriteByte((byte)(isSmallFile ? PayloadEntryType.Small : PayloadEntryType.Full));
			stream.WriteInt32(itemId);
			stream.WriteByte((byte)PayloadEntryType.Full);

			state = State.ExpectData;
			// The caller writes the data straight to the payload stream and must call EntryDone
			// before adding another entry.
			return stream;
		}
		
		/// <summary>
		/// Adds a patch entry to the payload, preceded by the pre-patch thumbprint.
		/// </summary>
		/// <param name="itemId">The item ID.</param>
		/// <param name="prePatchThumbprint">The pre-patch thumbprint.</param>
		/// <param name="isSmallFile">Whether it's a small file.</param>
		/// <returns></returns>
		public Stream AddPatchEntry(int itemId, Thumbprint prePatchThumbprint, bool isSmallFile = false)
		{
			VerifyState(State.ExpectEntries);
			stream.WriteByte((byte)(isSmallFile ? PayloadEntryType.Small : PayloadEntryType.Full));
			stream.WriteInt32(itemId);
			stream.WriteByte((byte)PayloadEntryType.Patch);
			WriteThumbprint(prePatchThumbprint);

			state = State.ExpectData;
			return stream;
		}
		
		/// <summary>
		/// Indicate that the operation is still running.
		/// </summary>
		public void AddHeartbeatEntry()
		{
			VerifyState(State.ExpectEntries);
			stream.WriteByte((byte)PayloadEntryType.Heartbeat);
		}

		/// <summary>
		/// Indicate current progress of the operation.
		/// </summary>
		/// <param name="currentPosition">The current position.</param>
		/// <param name="currentFileCount">The current file count.</param>
		/// <param name="totalSize">The total size.</param>
		/// <param name="totalFileCount">The total file count.</param>
		public void AddProgressEntry(long currentPosition, int currentFileCount, long totalSize, int totalFileCount)
		{
			VerifyState(State.ExpectEntries);
			stream.WriteByte((byte)PayloadEntryType.Progress);
			stream.WriteInt64(currentPosition);
			stream.WriteInt32(currentFileCount);
			stream.WriteInt64(totalSize);
			stream.WriteInt32(totalFileCount);
		}

		/// <summary>
		/// Add a thumbprint entry to the payload.
		/// </summary>
		/// <param name="thumbprint">The thumbprint to add.</param>
		public void AddThumbprintEntry(Thumbprint thumbprint)
		{
			VerifyState(State.ExpectEntries);
			stream.WriteByte((byte)PayloadEntryType.Thumbprint);
			WriteThumbprint(thumbprint);
		}

		/// <summary>
		/// Add a cancel entry to the payload. This indicates that the writing of the payload was
		/// not completed due to a user cancelling the job.
		/// </summary>
		public void AddCancelEntry()
		{
			VerifyState(State.ExpectEntries);
			stream.WriteByte((byte)PayloadEntryType.Cancel);
		}

		/// <summary>
		/// Add a missing entry to the payload. This indicates that the file would have been backed up
		/// but was missing during the backup.
		/// </summary>
		public void AddMissingEntry(int itemId)
		{
			VerifyState(State.ExpectEntries);
			// Missing entries always use the non-small marker, and the inner Missing byte tells
			// readers that no data follows.
			stream.WriteByte((byte)PayloadEntryType.Full);
			stream.WriteInt32(itemId);
			stream.WriteByte((byte)PayloadEntryType.Missing);
		}

		/// <summary>
		/// Indicate that the data-stream returned when <see cref="AddFullEntry"/> or <see cref="AddPatchEntry"/>
		/// has been completed.
		/// </summary>
		public void EntryDone()
		{
			VerifyState(State.ExpectData);
			state = State.ExpectEntries;
		}

		/// <summary>
		/// Revert to entry at the offset specified.
		/// </summary>
		/// <param name="offset">The offset to revert to.</param>
		public void RevertEntry(long offset)
		{
			// The position moves back but the length is cut only in Dispose, so leftover bytes
			// remain until then or until they are overwritten.
			stream.Position = offset;
			state = State.ExpectEntries;
		}
				
		private void WriteHeader_PD(Guid indexId, PayloadType payloadType)
		{
			VerifyState(State.ExpectHeader);
			stream.WriteUInt64(PAYLOAD_SIGNATURE_A5PD);
			stream.WriteInt32(VERSION);
			stream.WriteGuid(indexId);
			WritePayloadType(payloadType);
		}
		
		private void WriteHeader_PC(int containerId, PayloadType payloadType)
		{
			VerifyState(State.ExpectHeader);
			stream.WriteUInt64(PAYLOAD_SIGNATURE_A5PC);
			stream.WriteInt32(VERSION);
			// The container ID is narrowed to 16 bits, matching the 16-bit read in PayloadReader
			// and in index records.
			stream.WriteInt16((short)containerId);
			WritePayloadType(payloadType);
		}

		private void WritePayloadType(PayloadType payloadType)
		{
			switch (payloadType)
			{
				case PayloadType.Full:
					stream.WriteUInt8(0);
					break;

				case PayloadType.Partial:
					stream.WriteUInt8(1);
					break;

				default:
					throw new InvalidDataException($"Invalid payload type: {payloadType}");
			}
		}

		private void VerifyState(State expectedState)
		{
			if (state != expectedState)
			{
				throw new ApplicationException("{0} expected, but state was {1}".FormatWith(expectedState, state));
			}
		}

		private void WriteThumbprint(Thumbprint thumbprint)
		{
			// Generate random IV/CRC
			var randomIVCrc = new byte[28]
				.FillWithRandomData();

			// Encrypt thumbprint data
			var encryptedData = GCUtils.BufferManager.TakeBuffer(thumbprint.Value.Length);

			var ms = new MemoryStream();
			ms.WriteInt64(thumbprint.Size);
			ms.WriteByte(thumbprint.GetCompoundHashInfo());
			ms.Write(thumbprint.Hash);

			// The plaintext is size, info byte, then hash, which is the order DecryptThumbprint
			// expects before it rearranges them.
			EvpAesGcm.Encrypt(
				containerKey,
				randomIVCrc,
				0,
				ms.GetBuffer(),
				0,
				(int) ms.Length,
				encryptedData,
				0,
				randomIVCrc, 12);

			// Write length + IV + encrypted data + CRC
			stream.WriteByte((byte) thumbprint.Value.Length);
			stream.Write(randomIVCrc, 0, randomIVCrc.Length);
			stream.Write(encryptedData, 0, thumbprint.Value.Length);
		}

		private enum State
		{
			ExpectHeader,

			ExpectEntries,

			ExpectData,

			Done
		}
	}
}
