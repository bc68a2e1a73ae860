namespace Garmevan.StoragePlatform.Indexing.Payload
{
	/// <summary>
	/// Base of all payload entries.
	/// </summary>
	public abstract class PayloadEntry
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PayloadEntry"/> class.
		/// </summary>
		/// <param name="type">The payload entry type.</param>
		protected PayloadEntry(PayloadEntryType type)
		{
			// The type is fixed at construction, and callers switch on it to pick the concrete
			// subclass.
			Type = type;
		}

		/// <summary>
		/// Gets the payload entry type.
		/// </summary>
		public PayloadEntryType Type { get; }
	}
}
