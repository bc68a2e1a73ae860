namespace Garmevan.StoragePlatform.Indexing.Payload
{
	/// <summary>
	/// Represents a heartbeat payload entry.
	/// </summary>
	public class HeartbeatPayloadEntry : PayloadEntry
	{
		/// <summary>
		/// Heartbeat payload constructor.
		/// </summary>
		public HeartbeatPayloadEntry()
			: base(PayloadEntryType.Heartbeat)
		{
		}
	}
}
