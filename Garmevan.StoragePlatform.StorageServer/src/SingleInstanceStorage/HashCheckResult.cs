/*
 * Pairs a found flag with an array of integer indexes.
 */
namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    public class HashCheckResult
    {

        public bool GotIt;
        public int[] indexList;

    }
}
