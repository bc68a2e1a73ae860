/*
 * POST endpoint that sets how many of each licence a backup group is allocated. It checks the
 * model state and the list, loads the group through GetGroupOrDefault, and refuses the root
 * collection. Inside one database transaction it looks up each plugin by licence number. It then
 * inserts an allocation row or updates the existing one, and collects unknown licence numbers
 * instead of stopping. It saves and commits only when no errors were recorded, then answers 204.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Authorization;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public partial class GroupsController : ASBaseDbApiController
    {
		[HttpPost]
        public async Task<IActionResult> UpdateLicences(string id, List<dtoBackupGroupLicenceUpdate> updates)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (updates == null)
            {
                return BadRequest("Invalid input");
            }

            var backupGroup = await GetGroupOrDefault(id);

            if (backupGroup == null)
            {
                return NotFound();
            }
            
            // A GroupType of 0 marks the root collection, whose allocation is fixed.
            if (backupGroup.GroupType == 0)
            {
                return BadRequest("The Licence Allocation of the Root Collection cannot be modified");
            }

            using (var transaction = _context.Database.BeginTransaction())
            {
                ModelStateDictionary validationErrors = null;
                // If a licence number appears twice with no existing row, the first pass inserts
                // and saves it. The second pass finds that row and overwrites Allocated, so the
                // last entry wins.
                foreach (var update in updates)
                {
                    var plugin =
                        await _context.Plugin.SingleOrDefaultAsync(p => p.LicenceNr == update.LicenceNr);
                    if (plugin == null)
                    {
                        // Passed by ref so the helper can set validationErrors.
                        AddModelStateError(ref validationErrors, nameof(update.LicenceNr), "Invalid Licence Number: " + update.LicenceNr);
                        continue;
                    }

                    var existingAllocation =
                        await _context.BackupGroupPlugin.SingleOrDefaultAsync(l =>
                            l.BackupGroupId == backupGroup.Id && l.PluginId == plugin.Id);
                    if (existingAllocation == null)
                    {
                        // Licence has not been allocated to this group, so add it
                        var licence = new BackupGroupPlugins
                        {
                            BackupGroupId = backupGroup.Id,
                            PluginId = plugin.Id,
                            Allocated = update.Allocated
                        };
                        _context.BackupGroupPlugin.Add(licence);
                        // Saved at once so a later duplicate in the same list finds this row; the
                        // write stays inside the uncommitted transaction.
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        // The tracked change is written by the SaveChangesAsync after the loop.
                        existingAllocation.Allocated = update.Allocated;
                    }
                }

                // If there are errors then don't save any changes
                if (validationErrors != null)
                {
                    // Returning here skips Commit, so nothing from this request is committed.
                    return BadRequest(validationErrors);
                }

                await _context.SaveChangesAsync();
                transaction.Commit();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }
	}
}
