/*
 * Serves the group endpoints for signup tokens, retention settings and account and machine
 * listings. The signup and retention endpoints first resolve the route id to a group, check the
 * caller and the group state, and return 400 or 404 on the first failed check. Retention writes go
 * to DbAccess.RetentionPolicy inside a transaction that commits only after the save returns. The
 * list endpoints join a view against the groups returned for the route id and hand back an
 * unexecuted query, which the caller can narrow further before it runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects.GetAll;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.Web.OData;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.AccountServerProtocol.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OData;
using Newtonsoft.Json.Serialization;
using NodaTime;
using NLog;
using Renvinex.Authorization.AccessControl;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using System.IdentityModel.Tokens.Jwt;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
	public partial class GroupsController : ASBaseDbApiController
	{

		/// <summary>
		/// Signs a token for a collection group. The caller must be a tenant user whose tenant is a
		/// reseller, and the group must be a top-level collection that passes the unlimited-licence
		/// check. Rule failures log a warning and return 400, while an unmappable or unknown id
		/// returns 404.
		/// </summary>
		[ProducesResponseType(typeof(string), 200)]
		[Authorize(Roles = "admin,groupadmin,storageadmin")]
		[HttpGet]
		[Route("api/backup/Groups/signup/{id}")]
		public async Task<IActionResult> GetGroupSignUpJwt(string id)
		{
			var callContext = GetCallContext();
			// Telemetry is recorded before any check, so rejected requests are counted too.
			Telemetry.TokenRequested(callContext.UserName, id);
			if (!callContext.TenantId.HasValue)
			{
				var message = Resources.Not_a_tenant_user;
				Logger.Warn(message);
				return BadRequest(message);
			}
			if (!callContext.ResellerId.HasValue)
			{
				var message = Resources.Not_a_reseller_tenant;
				Logger.Warn(message);
				return BadRequest(message);
			}

			// Attempt to transform id into an group ID

			var legacyGroupId = LegacyMapper.GetGroupId(id);
			// A null result means the id string could not be mapped, which is treated as not found
			// rather than as bad input.
			if (!legacyGroupId.HasValue)
			{
				return NotFound();
			}

			// Check the group type

			var (groupExists, groupType, parentId) = await DbAccess.BackupGroup.GetGroupTypeAndSizeAsync(callContext, legacyGroupId.Value);
			if (!groupExists)
			{
				return NotFound();
			}
			if (groupType != GroupType.Collection)
			{
				var message = Resources.Not_a_valid_collection_GUID;
				Logger.Warn(message);
				return BadRequest(message);
			}

			// Check that this is not a licensed collection

			if (parentId > 0)
			{
				// A parentId greater than zero means the collection sits under another collection.
				// Zero or a negative value passes as top-level.
				var message = Resources.The_parent_collection_is_limited_and_not_valid_for_signup;
				Logger.Warn(message);
				return BadRequest(message);
			}

			// Check that all the licenses in this collection are UNLIMITED

			var hasUnLimitedLicences = await DbAccess.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(legacyGroupId.Value);
			if (!hasUnLimitedLicences)
			{
				var message = Resources.The_parent_collection_has_limited_licences_and_is_not_valid_for_signup;
				Logger.Warn(message);
				return BadRequest(message);
			}

			// Create the JWT

			var groupIdString = Conversion.ToInvariantString(legacyGroupId.Value);
			var tenantIdString = Conversion.ToInvariantString(callContext.TenantId);
			var jwt = new JwtPayload
			{
				{ "pci", groupIdString },
				{ "pti", tenantIdString }
			};
			// The token is signed with Globals.ServerSecret, so whatever later verifies it must
			// hold the same secret.
			var securityToken = SecurityTokens.GetJSONWebToken(jwt, Globals.ServerSecret);

			// The issue event is recorded only after every check has passed and the token exists.
			Telemetry.TokenIssued(callContext.UserName, groupIdString, tenantIdString);
			return Ok(securityToken);
		}

		/// <summary>
		/// Checks run in this order: model state, null body, time zone, then group lookup. Bad
		/// input therefore returns 400 even when the group does not exist.
		/// </summary>
		[Authorize(Roles = "admin,groupadmin,storageadmin")]
		[HttpPut]
		[Route("api/backup/Groups/{id}/retention")]
		public async Task<IActionResult> PutRetentionSettings(
			string id,
			[FromBody] dtoRetentionSettings update)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			if (update == null)
				return BadRequest("Invalid input");

			// Check time zone is valid

			if (!String.IsNullOrWhiteSpace(update.TimeZone) && DateTimeZoneProviders.Tzdb.GetZoneOrNull(update.TimeZone) == null)
				return BadRequest(Resources.A_valid_time_zone_must_be_specified);
			var backupGroup = await GetBackupGroupOrDefault(id);
			if (backupGroup == null)
				return NotFound();

			// Update Retention Policy

			return await EnableRetention(backupGroup, update);
		}

		/// <summary>
		/// Removes retention from a group after the group lookup. The rules and the 204 response
		/// come from DisableRetention.
		/// </summary>
		[Authorize(Roles = "admin,groupadmin,storageadmin")]
		[HttpDelete]
		[Route("api/backup/Groups/{id}/retention")]
		public async Task<IActionResult> DeleteRetentionSettings(string id)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			var backupGroup = await GetBackupGroupOrDefault(id);
			if (backupGroup == null)
				return NotFound();

			// Update Retention Policy

			return await DisableRetention(backupGroup);
		}

		/// <summary>
		/// Returns 204 both when retention was already off and when it has just been turned off, so
		/// repeated calls behave the same. A Standard group that still has any non-deleted account
		/// is refused. Groups of other types, or groups whose accounts are all deleted, proceed.
		/// </summary>
		private async Task<IActionResult> DisableRetention(BackupGroups backupGroup)
		{
			// If retention is already disabled, return NoContent without saving

			if (!backupGroup.RetentionEnabled)
				return StatusCode(HttpStatusCode.NoContent);

			// Verify that disabling retention is allowed for this group

			if (backupGroup.GroupType == (int)BackupGroupType.Standard && backupGroup.BackupAccount.Any(item => !item.Deleted))
				return BadRequest(Resources.Retention_can_only_be_disabled_on_Groups_with_no_Accounts);

			// If DisableAsync throws, Commit is skipped and disposing the using block ends the
			// transaction uncommitted.
			using (var transaction = DbAccess.BeginTransaction())
			{
				await DbAccess.RetentionPolicy.DisableAsync(
					backupGroup,
					GetCallContext());

				transaction.Commit();
			}

			return StatusCode(HttpStatusCode.NoContent);
		}

		/// <summary>
		/// Enabling is allowed when retention is already on, so that a PUT can update existing
		/// settings. It is also allowed for non-Standard groups and for groups with no live account
		/// below Generation 3. Example: a Standard group with retention off and one non-deleted
		/// Generation 2 account gets 400. If that account is deleted, the request proceeds.
		/// </summary>
		private async Task<IActionResult> EnableRetention(BackupGroups backupGroup, dtoRetentionSettings update)
		{
			// Verify that Retention is possible 

			var canEnableRetention =
				backupGroup.RetentionEnabled ||
				backupGroup.GroupType != (int)BackupGroupType.Standard ||
				!backupGroup.BackupAccount.Any(x => !x.Deleted && x.Generation < 3);

			if (!canEnableRetention)
				return BadRequest(Resources.Retention_cannot_be_enabled_on_Groups_with_SE_DL_Accounts);

			using (var transaction = DbAccess.BeginTransaction())
			{
				// The same save call handles a first enable and a later update. It runs inside the
				// transaction and is committed only after it returns.
				await DbAccess.RetentionPolicy.SaveAsync(
					backupGroup,
					update,
					GetCallContext());

				transaction.Commit();
			}

			return StatusCode(HttpStatusCode.NoContent);
		}

		/// <summary>
		/// Returns 404 both for an unknown group and when the group has no matching retention
		/// policy record.
		/// </summary>
		[Authorize(Roles = "admin,groupadmin,storageadmin")]
		[HttpGet]
		[Route("api/backup/Groups/{id}/retention")]
		[ProducesResponseType(typeof(dtoRetentionSettings), 200)]
		public async Task<IActionResult> GetRetentionSettings(string id)
		{
			var backupGroup = await GetBackupGroupOrDefault(id);
			if (backupGroup == null)
				return NotFound();

			var retentionPolicy = await DbAccess.RetentionPolicy.SingleOrDefaultAsync(backupGroup.RetentionPolicyId);
			if (retentionPolicy == null)
				return NotFound();
			// A null count column means that tier is off, and it maps to Enabled false with Count
			// 0. For example, a DailyBackupCount of null gives false and 0, while 7 gives true and
			// 7. The stored integers are cast to enums and DayOfWeek without any range check.
			var result = new dtoRetentionSettings
			{
				AllBackupsDayEnabled = retentionPolicy.AllBackupsDayCount != null,
				AllBackupsDayCount = retentionPolicy.AllBackupsDayCount ?? 0,
				DailyBackupEnabled = retentionPolicy.DailyBackupCount != null,
				DailyBackupCount = retentionPolicy.DailyBackupCount ?? 0,

				MonthlyBackupEnabled = retentionPolicy.MonthlyBackupCount != null,
				MonthlyBackupCount = retentionPolicy.MonthlyBackupCount ?? 0,
				MonthlyBackupMode = (MonthlyBackupModeEnum?)retentionPolicy.MonthlyBackupMode,
				MonthlyBackupRank = (MonthlyBackupRankEnum?)retentionPolicy.MonthlyBackupRank,
				MonthlyBackupDayOfMonth = retentionPolicy.MonthlyBackupDayOfMonth,
				MonthlyBackupRankDayOfWeek = (DayOfWeek?)retentionPolicy.MonthlyBackupRankDayOfWeek,

				YearlyBackupEnabled = retentionPolicy.YearlyBackupCount != null,
				YearlyBackupCount = retentionPolicy.YearlyBackupCount ?? 0,
				YearlyBackupMonth = (MonthsOfTheYearEnum?)retentionPolicy.YearlyBackupMonth,

				TimeZone = retentionPolicy.TimeZone
			};

			return Ok(result);
		}

		/// <summary>
		/// Lists the accounts from BackupAccountView whose BackupGroupId matches a group returned
		/// by GetChildGroupsFunc for groupId. An account appears once for each matching group row.
		/// </summary>
		[RightBasedAccessControl(Right = "group.GetUsers")]
		[HttpGet("api/backup/Groups/{groupId}/accounts")]
		public IQueryable<dtoBackupAccountGetAll> GetAllAccounts([FromRoute] int groupId)
		{
			// Nothing runs here. The joined query is returned as IQueryable and executes only when
			// the caller enumerates it, after any added filters or paging.
			var childGroups = _context.GetChildGroupsFunc(groupId);
			var query =
				from accounts in BackupAccountView
				join groups in childGroups on accounts.BackupGroupId equals groups.Id
				select accounts;

			var accountsQ = from accountQ in query
							select new dtoBackupAccountGetAll
							{
								Id = accountQ.Id,
								Name = accountQ.AccountName,
								BackupGroupId = accountQ.BackupGroupId,
								Type = accountQ.TypeId,
								Guid = accountQ.Guid,
								Version = accountQ.ClientVersion,
								Limit = accountQ.Limit * 1024L * 1024L,
								Active = accountQ.Active,
								CreatedDate = accountQ.CreatedOn,
								BackupCount = accountQ.BackupCount,
								OnDiskSize = accountQ.OnDiskSize,
								FilesProtected = accountQ.OnDiskCount,
								DataSelectedSize = accountQ.SelectedSize,
								FilesSelected = accountQ.SelectedCount,
								DataProtected = accountQ.ProtectedSize,
								DataProtectedLastBackup = accountQ.ProtectedSizeLB,
								FilesProtectedLastBackup = accountQ.ProtectedCountLB,
								LastBackupDate = accountQ.LastBackupDate,
								LastBackupStatus = accountQ.LastBackupStatus,

								ArchiveCount = accountQ.ArchiveCount,
								LastArchiveDate = accountQ.LastArchiveDate,
								LastArchiveStatus = accountQ.LastArchiveStatus,

								LastIp = accountQ.ClientLastIP,
								Location = accountQ.BackupGroup,
								MirrorServer = accountQ.MirrorServer,
								StorageServer = accountQ.StorageServer
							};
			return accountsQ;
		}

		/// <summary>
		/// Builds the same shape as GetAllAccounts but reads BackupAccountViewM and also fills
		/// Features from Plugins.
		/// </summary>
		[RightBasedAccessControl(Right = "group.GetUsers")]
		[HttpGet("api/backup/Groups/{groupId}/machines")]
		public IQueryable<dtoBackupAccountGetAll> GetAllMachines([FromRoute] int groupId)
		{
			var childGroups = _context.GetChildGroupsFunc(groupId);
			var query =
				from accounts in BackupAccountViewM
				join groups in childGroups on accounts.BackupGroupId equals groups.Id
				select accounts;

			var accountsQ = from accountQ in query
							select new dtoBackupAccountGetAll
														{
															Id = accountQ.Id,
															Name = accountQ.AccountName,
															BackupGroupId = accountQ.BackupGroupId,
															Type = accountQ.TypeId,
															Guid = accountQ.Guid,
															Version = accountQ.ClientVersion,
															Limit = accountQ.Limit * 1024L * 1024L,
															Active = accountQ.Active,
															CreatedDate = accountQ.CreatedOn,
															BackupCount = accountQ.BackupCount,
															OnDiskSize = accountQ.OnDiskSize,
															FilesProtected = accountQ.OnDiskCount,
															DataSelectedSize = accountQ.SelectedSize,
															FilesSelected = accountQ.SelectedCount,
															DataProtected = accountQ.ProtectedSize,
															DataProtectedLastBackup = accountQ.ProtectedSizeLB,
															FilesProtectedLastBackup = accountQ.ProtectedCountLB,
															LastBackupDate = accountQ.LastBackupDate,
															LastBackupStatus = accountQ.LastBackupStatus,

															ArchiveCount = accountQ.ArchiveCount,
															Features = accountQ.Plugins,
															LastArchiveDate = accountQ.LastArchiveDate,
															LastArchiveStatus = accountQ.LastArchiveStatus,

															LastIp = accountQ.ClientLastIP,
															Location = accountQ.BackupGroup,
															MirrorServer = accountQ.MirrorServer,
															StorageServer = accountQ.StorageServer
														};
			return accountsQ;
		}

		/// <summary>
		/// Builds a field object keyed by group id and field name, sets its value and system-use
		/// flag, and leaves persistence to its Save method. The flag defaults to false when
		/// omitted.
		/// </summary>
		private static void UpdateOrCreateBackupGroupField(
			int groupId,
			string fieldName,
			string value,
			bool isSystemUseOnly = false
		)
		{
			var bField = new BackupGroupField(groupId, fieldName)
			{
				FieldValue = value,
				SystemUseOnly = isSystemUseOnly
			};
			bField.Save();
		}
	}
}
