/*
 * Lists the feature licences that reach a group. It climbs from the group through each parent to
 * the root and unions the licence numbers of feature plugins allocated to any group on that path.
 * The result is a comma-joined text in ascending order with no duplicates.
 */
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The features of a group: the feature plugins allocated (BackupGroupPlugin) to it or to a group above it.</summary>
    public class GroupFeatureHelper : IGroupFeatureHelper
    {
        private readonly StoragePlatformEntities db;

        public GroupFeatureHelper(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <inheritdoc />
        public string GetGroupFeatures(int groupId)
        {
            // A sorted set drops a licence number found on several levels and orders the output.
            // For example, the group holds 3 and 1 and its parent holds 1 and 7: the result is
            // "1,3,7". With no features on the path the result is the empty string.
            var features = new SortedSet<int>();
            int? id = groupId;
            while (id.HasValue)
            {
                var current = id.Value;
                features.UnionWith(from gp in db.BackupGroupPlugin
                                   join p in db.Plugin on gp.PluginId equals p.Id
                                   where gp.BackupGroupId == current && p.IsFeature && gp.Allocated != 0
                                   select p.LicenceNr);
                // FirstOrDefault yields null both for the root, whose ParentId is null, and for an
                // id that matches no group, so either case ends the loop.
                id = db.BackupGroup.Where(g => g.Id == current).Select(g => g.ParentId).FirstOrDefault();
            }

            return string.Join(",", features);
        }
    }
}
