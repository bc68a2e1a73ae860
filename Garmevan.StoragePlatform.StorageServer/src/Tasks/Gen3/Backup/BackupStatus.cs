
/*
 * Plain holder for a payload position, an item id and an item position.
 */
namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
	public class BackupStatus
	{
		public long PayloadPosition { get; set; }

		public int ItemId { get; set; }

		public long ItemPosition { get; set; }
	}
}
