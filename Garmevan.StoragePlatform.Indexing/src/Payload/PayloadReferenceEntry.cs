namespace Garmevan.StoragePlatform.Indexing.Payload
{
	/// <summary>
	/// Represents reference entries.
	/// </summary>
	public class PayloadReferenceEntry
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PayloadReferenceEntry"/> class.
		/// </summary>
		/// <param name="containerId">The container ID to use.</param>
		/// <param name="offset">The offset to use.</param>
		/// <param name="chunkStreamLength">The length of the chunk stream.</param>
		public PayloadReferenceEntry(short containerId, long offset, long chunkStreamLength)
		{
			// Plain holder for one decoded index record; a negative offset makes GetPayloadEntry
			// return null.
			ContainerId = containerId;
			Offset = offset;
			ChunkStreamLength = chunkStreamLength;
		}

		/// <summary>
		/// Gets the container ID of the item.
		/// </summary>
		public short ContainerId { get; private set; }
		
		/// <summary>
		/// Gets the offset of the data item.
		/// </summary>
		public long Offset { get; private set; }

		/// <summary>
		/// Gets the length of the target chunk stream stored in this container.
		/// </summary>
		public long ChunkStreamLength { get; private set; }
	}
}
