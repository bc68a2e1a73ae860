/*
 * Pairs a hash byte array with a size, held as public fields.
 */
namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public class HashCheckRequest
    {
        public byte[] Hash;
        public long size;
    }
}
