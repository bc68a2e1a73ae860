/*
 * Loads updates into a LatestUpdatesLoadResult, taking an IUpdateInfoConsumer that can receive
 * messages.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public interface ILatestUpdatesLoader
    {
        LatestUpdatesLoadResult Load(IUpdateInfoConsumer infoBridge);
    }
}
