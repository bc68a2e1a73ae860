namespace Garmevan.StoragePlatform.Indexing.Payload
{
	/// <summary>
	/// Represents missing payload entry.
	/// </summary>
	public class MissingPayloadEntry : PayloadEntry
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MissingPayloadEntry"/> class.
		/// </summary>
		public MissingPayloadEntry() :
            base(PayloadEntryType.Missing)
		{
		}
	}
}
