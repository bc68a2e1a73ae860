/*
 * Serves the storage-pool listing and certificate endpoints for a backup group. The pool listing
 * first refuses read-only callers, then chooses by caller role, group type and parent which pools
 * to return, building each row through one of two helpers that project pool records into
 * dtoBackupGroupStoragePools. The certificate endpoints read, store or delete the group's
 * certificate text. On store, a query-string value picks between the Group and the Search
 * certificate. Store and delete both stamp the modifier fields, write an audit entry and save
 * through the shared _context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Extensions;
using Renvinex.Authorization.AccessControl;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    /// <summary>Manages backup groups.</summary>
    public partial class GroupsController : ASBaseDbApiController
    {
        [ProducesResponseType(typeof(List<dtoBackupGroupStoragePools>), 200)]
        [Authorize(Roles = "admin,groupadmin,storageadmin,readonlyadmin,readonlygroupadmin")]
        [HttpGet]
        [Route("api/backup/Groups/{id}/pools")]
        public IQueryable<dtoBackupGroupStoragePools> GetBackupGroupPools(string id)
        {
            BackupGroups group = LoadGroup(id);
            CallContext callContext = GetCallContext();

            // Read-only callers are turned away before any role branch runs.
            if (callContext.ReadOnly)
                throw new HttpResponseException(HttpStatusCode.Forbidden); //else admin checks will fail

            // Only admins with no AdminBackupGroup and storage admins with one get a result; every
            // other combination, including an admin scoped to a group, falls through to the
            // Forbidden at the end.
            if (callContext.Admin)
            {
                //"Admins will be presented with all the available Storage Pools.
                if (!callContext.AdminBackupGroup.HasValue)
                {
                    // Application groups list only the pools already assigned to them, all flagged
                    // as selected.
                    if (group.GroupType == (int)AccountServer.Common.BackupGroupTypes.Application)
                    {
                        return GetPoolsForBackupGroup(group.Id);
                    }
                    else
                    {

                        // A top-level online backup group gets every pool in StoragePools, each
                        // flagged selected, without filtering by group.
                        if (group.ParentId == null && group.GroupType == (int)AccountServer.Common.BackupGroupTypes.OnlineBackup)
                        {
                            return
                                StoragePools.Select(
                                    pool =>
                                        new dtoBackupGroupStoragePools
                                        {
                                            Id = pool.Id.ToString(),
                                            Name = pool.Name,
                                            SpaceManagementType = (SpaceManagementType)pool.SpaceManagementType,
                                            Threshold = pool.Threshold,
                                            Selected = true
                                        });
                        }
                        else
                        {
                            // Any other group chooses from its parent's pools, or from its own
                            // when it has no parent, with Selected showing which it already holds.
                            return GetAvailablePoolsForCollection(group.Id, group.ParentId ?? group.Id);
                        }
                    }
                }
            }
            else if (callContext.StorageAdmin)
            {
                if (callContext.AdminBackupGroup.HasValue)
                {

                    if (group.GroupType == (int)AccountServer.Common.BackupGroupTypes.Application)
                    {
                        return GetPoolsForBackupGroup(group.Id);
                    }
                    else
                    {
                        //own group
                        if (callContext.AdminBackupGroup.Value == group.Id)
                        {
                            // A storage admin viewing their own group sees only that group's
                            // assigned pools, all flagged selected.
                            var pools = _context.GetStoragePoolsForGroupFunc(group.Id);

                            return
                                pools.Select(
                                    pool =>
                                        new dtoBackupGroupStoragePools
                                        {
                                            Id = pool.Id.ToString(),
                                            Name = pool.Name,
                                            SpaceManagementType = (SpaceManagementType)pool.SpaceManagementType,
                                            Threshold = pool.Threshold,
                                            Selected = true
                                        });
                        }
                        else
                        {
                            // Same selection list as the admin case: the parent's pools, each
                            // flagged by whether this group already has it.
                            return GetAvailablePoolsForCollection(group.Id, group.ParentId ?? group.Id);
                        }
                    }
                }
            }

            // Reached by every role and scope combination that no branch above returned for.
            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Projects the group's assigned pools with Selected always true.
        /// </summary>
        private IQueryable<dtoBackupGroupStoragePools> GetPoolsForBackupGroup(int groupId)
        {
            return
                _context.GetStoragePoolsForGroupFunc(groupId).Select(
                    pool =>
                        new dtoBackupGroupStoragePools
                        {
                            Id = pool.Id.ToString(),
                            Name = pool.Name,
                            SpaceManagementType = (SpaceManagementType)pool.SpaceManagementType,
                            Threshold = pool.Threshold,
                            Selected = true
                        });

        }

        /// <summary>
        /// groupIdForAllPools supplies the candidate pools and groupId the ones already chosen. The
        /// chosen ids are loaded into a list once, before the projection. For example, if the group
        /// holds pool 3 and the parent holds 3 and 5, the rows come back as 3 selected and 5 not.
        /// </summary>
        private IQueryable<dtoBackupGroupStoragePools> GetAvailablePoolsForCollection(int groupId, int groupIdForAllPools)
        {

            //Get a list of all the pools already selected
            var selectedPools = _context.GetStoragePoolsForGroupFunc(groupId).Select(p => p.Id).ToList();
            var pools = _context.GetStoragePoolsForGroupFunc(groupIdForAllPools);

            return
                pools.Select(
                    pool =>
                        new dtoBackupGroupStoragePools
                        {
                            Id = pool.Id.ToString(),
                            Name = pool.Name,
                            SpaceManagementType = (SpaceManagementType)pool.SpaceManagementType,
                            Threshold = pool.Threshold,
                            Selected = selectedPools.Contains(pool.Id)
                        });
        }

        /// <summary>
        /// Returns the stored certificate text as-is; only a null certificate gives 404, so an
        /// empty string is returned with 200.
        /// </summary>
        [HttpGet]
        [Route("api/backup/Groups/{id}/cert")]
        public async Task<IActionResult> GetGroupCertificate(string id)
        {
            var backupGroup = await GetBackupGroupOrDefault(id);

            if (backupGroup == null)
                return NotFound();

            if (backupGroup.Cert == null)
                return NotFound();

            return Ok(backupGroup.Cert);
        }

        [HttpPut]
        [Route("api/backup/Groups/{id}/cert")]
        public async Task<IActionResult> PutGroupCertificate(string id, [FromBody] string certificate)
        {
            var backupGroup = await GetGroupOrDefault(id);

            if (backupGroup == null)
                return NotFound();

            string groupName = backupGroup.Name;

            // The request body is converted to UTF-8 bytes and parsed as an X.509 certificate, so
            // text that does not parse throws here, before any change is made.
            var cert = new X509Certificate2(certificate.ToUtf8());
            // CertType comes from the query string and defaults to "Group" when absent. The match
            // is exact: ?CertType=Search takes the Search branch, while "group" or any other value
            // gets 400.
            string certType = Context.Request.Query.ToDictionary(e => e.Key, e => e.Value).GetValueOrDefault("CertType", (StringValues)"Group");
            bool added;
            switch (certType)
            {
                case "Group":
                    // A group certificate already reported by LegacyMapper blocks setting one
                    // through this endpoint.
                    if (LegacyMapper.GetGroupCert(backupGroup.Id) != null) return BadRequest("Group Certificate already set by a Collection Certificate");
                    GroupManager.CheckGroupCertificate(backupGroup.Id, backupGroup.Name, cert);

                    // Replacing an existing certificate is allowed only when the new one has the
                    // same public key; a first-time set skips this check.
                    if (backupGroup.Cert != null && !backupGroup.Cert.IsNullOrEmpty())
                        if (!new X509Certificate2(backupGroup.Cert.ToUtf8()).PublicKeyMatches(cert))
                            return BadRequest("Old certificate and new certificate do not have same public keys");

                    // Computed before the assignment so the audit and the log can tell a new
                    // certificate from a replacement; an empty stored string counts as a
                    // replacement.
                    added = backupGroup.Cert == null;
                    backupGroup.Cert = certificate;
                    break;
                case "Search":
                    // A Search certificate needs a non-empty Group certificate, which is parsed
                    // and passed to CheckSearchCertificate together with the new one.
                    if (backupGroup.Cert.IsNullOrEmpty())
                        return BadRequest("You need a valid Group Certificate before you can have a Search Certificate for group " + groupName);

                    GroupManager.CheckSearchCertificate(backupGroup.Id, groupName, cert, new X509Certificate2(backupGroup.Cert.ToUtf8()));

                    added = backupGroup.SearchCert == null;
                    backupGroup.SearchCert = certificate;
                    break;
                default:
                    return BadRequest("Invalid CertType");
            }

            // The modifier name comes from the current thread principal, not from the request
            // context.
            backupGroup.ModifiedBy = System.Threading.Thread.CurrentPrincipal.Identity.Name;
            backupGroup.ModifiedOn = DateTime.UtcNow;
            // The audit label combines the type with the action, for example "Search Certificate"
            // with "<Added>".
            AuditBackupGroup(backupGroup.Id, certType + " Certificate", added ? "<Added>" : "<Updated>", String.Empty, backupGroup.ModifiedOn);
            await _context.SaveChangesAsync();

            Logger.Info("{0} Certificate for group {1} {2}", certType, groupName, added ? "stored" : "updated");
            // Group keys are recorded only for Group certificates, only after the save, and only
            // while the RecordGroupKeys setting is true (its default).
            if (certType == "Group" && AppDotConfig.GetAppSetting("RecordGroupKeys", true))
            {
                await GroupManager.RecordGroupKeys(backupGroup, cert);
            }
            // Success returns 204 with no body for both add and update.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpDelete]
        [Route("api/backup/Groups/{id}/cert")]
        public async Task<IActionResult> DeleteGroupCertificate(string id)
        {
            var backupGroup = await GetBackupGroupOrDefault(id);

            if (backupGroup == null)
                return NotFound();

            if (backupGroup.Cert == null)
                return NotFound();

            // The audit, the cleared certificate and the save share one transaction; if
            // SaveChangesAsync throws, Commit is never reached and disposing the transaction rolls
            // it back.
            using (var transaction = _context.Database.BeginTransaction())
            {
                backupGroup.ModifiedBy = System.Threading.Thread.CurrentPrincipal.Identity.Name;
                backupGroup.ModifiedOn = DateTime.UtcNow;

                AuditBackupGroup(backupGroup.Id, "Group Certificate", "<Deleted>", String.Empty, backupGroup.ModifiedOn);

                // Only the Group certificate is cleared; any SearchCert value stays on the record.
                backupGroup.Cert = null;

                await _context.SaveChangesAsync();

                transaction.Commit();

                Logger.Info("Deleted Group Certificate for {0}", backupGroup.Name);
            }

            // Delete answers 200 with no body, unlike the 204 returned by the PUT.
            return Ok();
        }
    }
}
