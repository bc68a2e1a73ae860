/*
 * Exposes the client connection stream and starts or stops a busy loop; stopping notifies the
 * client by default.
 */
namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IClientProxy
    {
        System.IO.Stream IOStream { get; } // Used by RestoreClient

        void StartBusyLoop(System.Threading.CancellationTokenSource cancellationToken);

        void StopBusyLoop(bool notifyClient = true);
    }
}
