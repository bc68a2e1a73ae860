/*
 * Selects between a full mirror restore and a sync mirror restore.
 */
namespace Garmevan.StoragePlatform.StorageServer.Enums
{
	public enum MirrorRestoreType
	{
		Full,
		Sync
	}
}
