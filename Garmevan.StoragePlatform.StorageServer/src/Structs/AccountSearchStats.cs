/*
 * Carries two settable 64-bit totals: a searchable size and a searchable count.
 */
namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    public class AccountSearchStats
    {
        public long SearchableSize { get; set; }
        public long SearchableCount { get; set; }
    }
}
