namespace Garmevan.StoragePlatform.Indexing.Payload
{
	using Renvinex.StoragePlatform.Indexing;
	using Renvinex.Utilities;
	using System;
	using System.IO;
	using Renvinex.Utilities.Compression;
	using Renvinex.Utilities.Streams;

	/// <summary>
	/// Represents a data entry of an individual item read from a payload.
	/// </summary>
	public class DataPayloadEntry : PayloadEntry
	{
		/// <summary>
		/// Backing field for PrePatchThumbprint, so the getter can refuse access for any entry type
		/// other than Patch.
		/// </summary>
		private Thumbprint prePatchThumbprint;

		/// <summary>
		/// Constructor of a data payload entry.
		/// </summary>
		/// <param name="key">The key used to encrypt the data.</param>
		/// <param name="stream">The stream containing the data.</param>
		/// <param name="itemId">The ID of the item.</param>
		/// <param name="type">The type of the entry.</param>
		/// <param name="isSmallFile">True if the object is a small file, false if it is not.</param>
		/// <param name="prePatchThumbprint">The pre-patch thumbprint.</param>
		public DataPayloadEntry(
			byte[] key,
			Stream stream,
			int itemId,
			PayloadEntryType type,
			bool isSmallFile,
			Thumbprint prePatchThumbprint)
			: base(type)
		{
			// The stream is the reader's own shared stream, so reading or skipping this entry
			// moves the position that the next entry is read from.
			Stream = stream;
			Key = key;
			ItemId = itemId;
			PrePatchThumbprint = prePatchThumbprint;
			IsSmallFile = isSmallFile;
		}

		/// <summary>
		/// Constructor of a full (not patched) data payload entry of a file that is not a small file.
		/// </summary>
		public DataPayloadEntry(byte[] key, Stream stream, int itemId, PayloadEntryType type)
			: this(key, stream, itemId, type, false, Thumbprint.Empty)
		{
		}

		/// <summary>
		/// Gets a boolean indicating whether or not this object is a small file.
		/// </summary>
		public bool IsSmallFile { get; }

		/// <summary>
		/// Gets or sets the length of the chunk stream in <see cref="Stream"/>, if known.
		/// </summary>
		public long ChunkStreamLength { get; set; }

		/// <summary>
		/// Gets the ID of the item.
		/// </summary>
		public int ItemId { get; }

		/// <summary>
		/// Gets the key used to decrypt the data.
		/// </summary>
		public byte[] Key { get; }

		/// <summary>
		/// Gets the stream containing chunks or file data.
		/// </summary>
		public Stream Stream { get; }

		/// <summary>
		/// Gets the pre-patch thumbprint when <see cref="PayloadEntry.Type"/> is set to <see cref="PayloadEntryType.Patch"/>.
		/// </summary>
		public Thumbprint PrePatchThumbprint
		{
			get
			{
				// Full and Missing entries are built with Thumbprint.Empty, so this guard keeps
				// that placeholder from being read as a real pre-patch value.
				if (Type != PayloadEntryType.Patch)
				{
					throw new InvalidOperationException(
						"Cannot access this property if the type is not 'Patch'. Current type is " + Type);
				}

				return prePatchThumbprint;
			}

			private set { prePatchThumbprint = value; }
		}

		/// <summary>
		/// Skips the chunks in the current stream.
		/// </summary>
		/// <remarks>
		/// When the chunk stream length is known the stream is skipped directly,
		/// otherwise the chunks are read through a decompression stream up to their end.
		/// </remarks>
		public void SkipChunks()
		{
			// A length of zero or less means unknown, which is the case for entries found by a
			// sequential scan; only entries built through GetEntryAt get a length from the index.
			if (ChunkStreamLength > 0)
			{
				// If we have the length we are allowed to skip
				Stream.Skip(ChunkStreamLength, true);
			}
			else
			{
				// Without a length, the only way to reach the end of the entry is to decode the
				// chunk framing with the key.
				using (var decompressionStream = Stream.ChunkDecompress(true, Key))
					decompressionStream.SkipChunksToEnd();
			}
		}
	}
}
