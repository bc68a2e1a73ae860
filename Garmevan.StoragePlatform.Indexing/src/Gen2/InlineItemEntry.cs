/*
 * A content-free index entry whose type reports InlineItem.
 */
namespace Garmevan.StoragePlatform.Indexing.Gen2
{
	public sealed class InlineItemEntry : NoContentEntry
	{
		public override IndexEntryType EntryType => IndexEntryType.InlineItem;
	}
}
