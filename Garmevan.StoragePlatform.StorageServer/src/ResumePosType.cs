/*
 * Names the kind of data a resume position counts, or None.
 */
namespace Garmevan.StoragePlatform.StorageServer
{
	public enum ResumePosType
	{
		None,
		CompressedData,
		UncompressedData,
	}
}
