/*
 * Groups yes-or-no checks on update items, overloaded by item type. They cover compatibility
 * between a brand or JRE item and a client item, whether an item applies to the request, and how
 * an item's version compares with the request's. No method takes the request itself, so the
 * request each check uses comes from the implementation rather than from the arguments.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public interface IUpdateVerificationPredicates
    {
        bool IsCompatible(BrandUpdates.Item brandUpdateItem, ClientUpdates.Item clientUpdateItem);
        bool IsCompatible(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem);
        bool RequestAppliesTo(BrandUpdates.Item filteredItem);
        bool RequestAppliesTo(JreUpdates.Item filteredItem);
        bool JreOsArchBitnessSupportedByRequest(JreUpdates.Item filteredItem);
        bool BrandIdEditionSupportedByRequest(BrandUpdates.Item filteredItem);
        bool RequestedBrandIsCompatible(ClientUpdates.Item clientUpdatesItem);
        bool RequestedBrandIsCompatible(BrandUpdates.Item brandUpdatesItem);
        bool UpdateNewerThanRequest(BrandUpdates.Item brandUpdateItem);
        bool UpdateNewerThanRequest(JreUpdates.Item jreUpdateItem);
        bool RequestedJreIsCompatible(JreUpdates.Item jreUpdateItem);
        bool UpdateNewerThanOrSameAsRequest(JreUpdates.Item resultJreItem);
        bool JreUpdateOlderThanLegacyClientUpdate(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem);
    }
}
