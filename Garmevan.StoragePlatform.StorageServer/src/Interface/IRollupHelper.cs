/*
 * Single-method contract that starts a roll-up check.
 */
namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IRollupHelper
    {
        void CheckToRollup();
    }
}
