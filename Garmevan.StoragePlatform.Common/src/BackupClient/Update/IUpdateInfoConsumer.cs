/*
 * Receives update messages about a client request; one overload also names the client update item
 * the message concerns.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public interface IUpdateInfoConsumer
    {
        void AddMessage(ClientUpdates.Item clientUpdateItem, IClientRequest clientRequest,
            UpdateInfoConsumerMessage message);

        void AddMessage(IClientRequest clientRequest, UpdateInfoConsumerMessage message);
    }
}
