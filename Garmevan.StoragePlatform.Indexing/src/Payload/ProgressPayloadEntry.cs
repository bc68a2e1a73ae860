namespace Garmevan.StoragePlatform.Indexing.Payload
{
	/// <summary>
	/// Represents a progress payload entry.
	/// </summary>
	public class ProgressPayloadEntry : PayloadEntry
	{
		/// <summary>
		/// Progress payload constructor.
		/// </summary>
		/// <param name="currentPosition">The current position.</param>
		/// <param name="currentFileCount">The current file count.</param>
		/// <param name="totalSize">The total size.</param>
		/// <param name="totalFileCount">The total file count.</param>
		public ProgressPayloadEntry(long currentPosition, int currentFileCount, long totalSize, int totalFileCount) :
			base(PayloadEntryType.Progress)
		{
			// Values are taken as read from the stream; no relation between the current and total
			// counts is checked.
			CurrentPosition = currentPosition;
			CurrentFileCount = currentFileCount;
			TotalSize = totalSize;
			TotalFileCount = totalFileCount;
		}

		/// <summary>
		/// Gets the current position.
		/// </summary>
		public long CurrentPosition { get; }
		
		/// <summary>
		/// Gets the current file count.
		/// </summary>
		public int CurrentFileCount { get; }
		
		/// <summary>
		/// Gets the total size.
		/// </summary>
		public long TotalSize { get; }
		
		/// <summary>
		/// Gets the total file count.
		/// </summary>
		public int TotalFileCount { get; }
	}
}
