/*
 * Looks up plugins by licence number and manages their licences across backup groups and accounts.
 * A group's allocation comes from the BackupGroupPlugin row of the nearest group on its ParentId
 * chain that has one. A negative value means unlimited; otherwise it caps how many non-deleted
 * accounts of that group hold the plugin. AllocatePluginsToAccounts applies that check before each
 * grant and saves every change at once; GetLegacyPluginInfo reports platform-wide totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataContract;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The plugins of the platform (the Plugin table) and their licences: the groups hold allocations
    /// (BackupGroupPlugin, -1: unlimited), the accounts use them (BackupAccountPlugin).
    /// </summary>
    public class PluginManager : IPluginManager
    {
        private readonly StoragePlatformEntities db;

        /// <summary>Creates the manager over the database.</summary>
        public PluginManager(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <inheritdoc />
        public int GetPluginId(int pluginNr)
        {
            // The nullable cast turns a missing plugin into null rather than 0, so it throws
            // instead of returning a wrong id.
            return db.Plugin.Where(p => p.LicenceNr == pluginNr).Select(p => (int?)p.Id).FirstOrDefault()
                ?? throw new ArgumentException("There is no plugin with the licence number " + pluginNr);
        }

        /// <inheritdoc />
        public string GetPluginName(int pluginNr)
        {
            // Null when no plugin has the number.
            return db.Plugin.Where(p => p.LicenceNr == pluginNr).Select(p => p.Description).FirstOrDefault();
        }

        /// <inheritdoc />
        public bool IsFeature(int pluginNr)
        {
            return db.Plugin.Any(p => p.LicenceNr == pluginNr && p.IsFeature);
        }

        /// <inheritdoc />
        public int GetAvailablePluginForGroup(int groupId, int pluginNr)
        {
            var pluginId = db.Plugin.Where(p => p.LicenceNr == pluginNr).Select(p => (int?)p.Id).FirstOrDefault();
            if (!pluginId.HasValue)
            {
                // An unknown plugin gives -1, the same result as no free licence.
                return -1;
            }

            int? id = groupId;
            while (id.HasValue)
            {
                var current = id.Value;
                // The nearest group with a row decides; groups above it are not consulted.
                var allocated = db.BackupGroupPlugin.Where(gp => gp.BackupGroupId == current && gp.PluginId == pluginId.Value).Select(gp => (int?)gp.Allocated).FirstOrDefault();
                if (allocated.HasValue)
                {
                    if (allocated.Value < 0)
                    {
                        return pluginId.Value;
                    }

                    // Counts only non-deleted accounts directly in the group with the row, not in
                    // its subgroups: allocated 3 with 3 holders gives -1, with 2 gives the plugin
                    // id.
                    var used = (from ap in db.BackupAccountPlugin
                                join a in db.BackupAccount on ap.BackupAccountId equals a.Id
                                where ap.PluginId == pluginId.Value && a.BackupGroupId == current && !a.Deleted
                                select ap.Id).Count();
                    return used < allocated.Value ? pluginId.Value : -1;
                }

                // Moves to the parent; a root group's null ParentId, or a group id not found, ends
                // the loop with -1.
                id = db.BackupGroup.Where(g => g.Id == current).Select(g => g.ParentId).FirstOrDefault();
            }

            return -1;
        }
            /// <inheritdoc />
        public LegacyPluginInfo[] GetLegacyPluginInfo()
        {
            var plugins = db.Plugin.OrderBy(p => p.LicenceNr).ToList();
            // Allocated is -1 if any group row is negative, else the sum of all rows, 0 with none:
            // rows 3 and 5 give 8, rows 3 and -1 give -1. Used counts holders among all
            // non-deleted accounts. Both are queried separately for each plugin.
            return plugins.Select(p => new LegacyPluginInfo
            {
                constant = p.LicenceNr,
                name = p.ShortName,
                description = p.Description,
                allocated = db.BackupGroupPlugin.Where(gp => gp.PluginId == p.Id).Select(gp => (int?)gp.Allocated).Min() < 0
                    ? -1
                    : db.BackupGroupPlugin.Where(gp => gp.PluginId == p.Id).Select(gp => (int?)gp.Allocated).Sum() ?? 0,
                used = (from ap in db.BackupAccountPlugin
                        join a in db.BackupAccount on ap.BackupAccountId equals a.Id
                        where ap.PluginId == p.Id && !a.Deleted
                        select ap.Id).Count(),
            }).ToArray();
        }

        /// <inheritdoc />
        public AccountPluginAllocationError[] AllocatePluginsToAccounts(int groupId, AccountPluginAllocation[] plugins)
        {
            var errors = new List<AccountPluginAllocationError>();
            foreach (var allocation in plugins)
            {
                // The account is matched by name within the given group only; a deleted account
                // counts as not found.
                var account = db.BackupAccount.FirstOrDefault(a => a.BackupGroupId == groupId && a.AccountName == allocation.userName && !a.Deleted);
                var pluginId = db.Plugin.Where(p => p.LicenceNr == allocation.pluginNr).Select(p => (int?)p.Id).FirstOrDefault();
                string error = null;
                if (account == null)
                {
                    error = "Account not found";
                }
                else if (!pluginId.HasValue)
                {
                    error = "There is no plugin with the licence number " + allocation.pluginNr;
                }
                else
                {
                    var held = db.BackupAccountPlugin.FirstOrDefault(ap => ap.BackupAccountId == account.Id && ap.PluginId == pluginId.Value);
                    // Granting a plugin the account already holds, or revoking one it lacks,
                    // changes nothing and adds no error.
                    if (allocation.allocate && held == null)
                    {
                        if (GetAvailablePluginForGroup(groupId, allocation.pluginNr) < 0)
                        {
                            error = "No free licence of the plugin " + allocation.pluginNr;
                        }
                        else
                        {
                            db.BackupAccountPlugin.Add(new BackupAccountPlugins { BackupAccountId = account.Id, PluginId = pluginId.Value });
                            // Saved at once so the next item's availability count sees this grant.
                            db.SaveChanges();
                        }
                    }
                    else if (!allocation.allocate && held != null)
                    {
                        db.BackupAccountPlugin.Remove(held);
                        db.SaveChanges();
                    }
                }

                if (error != null)
                {
                    // A failed item is recorded and the loop goes on; an empty array means every
                    // item was applied or needed no change.
                    errors.Add(new AccountPluginAllocationError { userName = allocation.userName, pluginNr = allocation.pluginNr, error = error });
                }
            }

            return errors.ToArray();
        }
    }
}
