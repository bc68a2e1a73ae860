/*
 * Lists the messages an IUpdateInfoConsumer receives, numbered implicitly from 0, so inserting a
 * member renumbers every later one.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public enum UpdateInfoConsumerMessage
    {
        BrandNotAvailableForClientUpdate,
        JreNotAvailableForClientUpdate,
        UpdaterNotAvailableForClientUpdate,
        UpdatesAvailableForRequestButUpdaterUnavailable,
        AllowOnlyJreBrandUpdatesDisabled
    }
}
