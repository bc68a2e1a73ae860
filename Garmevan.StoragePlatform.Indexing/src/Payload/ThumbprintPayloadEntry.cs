namespace Garmevan.StoragePlatform.Indexing.Payload
{
	using Renvinex.StoragePlatform.Indexing;

	/// <summary>
	/// Represents a thumbprint payload entry.
	/// </summary>
	public class ThumbprintPayloadEntry : PayloadEntry
	{
		/// <summary>
		/// Gets the thumbprint payload.
		/// </summary>
		public Thumbprint Thumbprint { get; }

		/// <summary>
		/// Thumbprint payload constructor.
		/// </summary>
		/// <param name="thumbprint">The thumbprint to set.</param>
		public ThumbprintPayloadEntry(Thumbprint thumbprint) :
			base(PayloadEntryType.Thumbprint)
		{
			// Thumbprints read from a payload have already been decrypted and rearranged into
			// Thumbprint layout by DecryptThumbprint.
			Thumbprint = thumbprint;
		}
	}
}
