/*
 * Lets admin and storage-admin callers change a storage pool's password, or only check the current
 * one, through HTTP PUT. Both actions load the pool by id from StoragePools. They accept the given
 * password only if it matches the decrypted stored password, or the global admin password when the
 * pool has none. A change encrypts the new password with the activation key and copies the old
 * encrypted password onto the pool's backup servers that have none recorded. It commits both in
 * one transaction, clears the mapper's server cache and then syncs admin passwords.
 */
using System.Data.Entity;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Microsoft.Data.SqlClient;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Storage
{
    [Route("api/storage/Pools")]
    public class PoolPasswordController : ASBaseDbApiController
    {
        /// <summary>
        /// Entity Framework context whose transaction wraps both the raw SQL update and the saved
        /// pool change.
        /// </summary>
        private readonly StoragePlatformEntities _context;

        private ILegacyMapper LegacyMapper { get; }
        private IASServerSyncHelper ASServerSyncHelper { get; }

        public PoolPasswordController(IDbAccess dbAccess, StoragePlatformEntities dbContext, ILegacyMapper legacyMapper, IASServerSyncHelper asServerSyncHelper) : base(dbAccess)
        {
            _context = dbContext;
            LegacyMapper = legacyMapper;
            ASServerSyncHelper = asServerSyncHelper;
        }

        [Authorize(Roles = "admin,storageadmin")]
        [HttpPut("{id}/password")]
        public async Task<IActionResult> PutPoolPassword(int id, [FromBody] dtoChangePassword dtoPassword)
        {
            // The same key decrypts the stored password and encrypts both the new and the old one,
            // so all three must use it.
            var activationKey = ASGlobals.Settings.ActivationKey;

            // SingleOrDefault yields null for an unknown id, which is answered with 404; more than
            // one match would throw.
            var storagePool = StoragePools.Where(pool => pool.Id == id).SingleOrDefault();

            if (storagePool == null)
            {
                return NotFound();
            }

            if (dtoPassword.OldPassword.IsNullOrWhiteSpace())
            {
                return BadRequest("Current password cannot be empty.");
            }

            // && binds tighter than ||, so this reads: no stored password and not the admin
            // password, or a stored password that does not decrypt to the given one. Example: a
            // pool with Password null and OldPassword equal to Settings.AdminPass passes.
            if (storagePool.Password == null && dtoPassword.OldPassword != ASGlobals.Settings.AdminPass
                || storagePool.Password != null && dtoPassword.OldPassword != storagePool.Password.DecryptWithAesCBC(activationKey))
            {
                // Waits one second (1000 ms) before every mismatch reply, so each wrong guess
                // costs a second.
                await System.Threading.Tasks.Task.Delay(1000);
                return BadRequest("Current password does not match the existing password.");
            }

            if (dtoPassword.NewPassword.IsNullOrWhiteSpace())
            {
                return BadRequest("New password cannot be empty.");
            }

            // Compared only after the old password was verified, so an unchanged password returns
            // 200 without touching the database.
            if (dtoPassword.NewPassword == dtoPassword.OldPassword)
            {
                return Ok(); //nothing to do, new password is the same as old, pretend it is done.
            }

            using (var transaction = _context.Database.BeginTransaction())
            {
                storagePool.Password = dtoPassword.NewPassword.EncryptWithAesCBC(activationKey);

                // Records the pre-change password only on non-deleted servers of this pool whose
                // OldPassword is still NULL. A server that already holds one keeps it, so repeated
                // changes do not overwrite it.
                var query = @"UPDATE BackupServer SET OldPassword = @oldPassword WHERE StoragePoolId = @storagePoolId AND Deleted = 0 AND OldPassword IS NULL";

                await _context.Database.ExecuteSqlCommandAsync(query
                    , new SqlParameter("@oldPassword", dtoPassword.OldPassword.EncryptWithAesCBC(activationKey))
                    , new SqlParameter("@storagePoolId", storagePool.Id)
                    );

                // Persists the new encrypted pool password inside the same transaction as the SQL
                // above; if either throws before Commit, disposing the transaction keeps neither.
                await _context.SaveChangesAsync();

                transaction.Commit();

                // Runs after Commit, so anything reloaded into the cache sees the committed
                // password.
                LegacyMapper.ClearServerCache();
            }

            // Runs outside the using block, after the transaction has been committed and disposed.
            ASServerSyncHelper.SyncAdminPasswords();

            return Ok(); 
        }

        /// <summary>
        /// Checks the current password with the same rules and delay as PutPoolPassword but changes
        /// nothing; 200 means it matched.
        /// </summary>
        [Authorize(Roles = "admin,storageadmin")]
        [HttpPut("{id}/password/challenge")]
        public async Task<IActionResult> PutPoolPasswordChallenge(int id, [FromBody] dtoChallengePassword dtoPassword)
        {
            var activationKey = ASGlobals.Settings.ActivationKey;

            var storagePool = StoragePools.Where(pool => pool.Id == id).SingleOrDefault();

            if (storagePool == null)
            {
                return NotFound();
            }

            if (dtoPassword.CurrentPassword.IsNullOrWhiteSpace())
            {
                return BadRequest("Current password cannot be empty.");
            }

            if (storagePool.Password == null && dtoPassword.CurrentPassword != ASGlobals.Settings.AdminPass
                || storagePool.Password != null && dtoPassword.CurrentPassword != storagePool.Password.DecryptWithAesCBC(activationKey))
            {
                await System.Threading.Tasks.Task.Delay(1000);
                return BadRequest("Current password does not match the existing password.");
            }

            return Ok();
        }
    }
}
