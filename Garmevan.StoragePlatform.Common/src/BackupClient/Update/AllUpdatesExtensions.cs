/*
 * FilterBy narrows only the client updates, and lazily through Where, so the condition runs again
 * on each enumeration. The other three lists are shared as they are, and chained calls combine
 * their conditions.
 */
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public static class AllUpdatesExtensions
    {
        public static IAllUpdates FilterBy(this IAllUpdates updates, Func<ClientUpdates.Item, bool> condition)
        {
            return new AllUpdates
            {
                ClientUpdates = updates.ClientUpdates.Where(condition),
                UpdaterUpdates = updates.UpdaterUpdates,
                JreUpdates = updates.JreUpdates,
                BrandUpdates = updates.BrandUpdates
            };
        }
    }
}
