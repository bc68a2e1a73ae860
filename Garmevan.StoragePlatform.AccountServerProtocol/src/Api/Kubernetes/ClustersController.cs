/*
 * Records Kubernetes cluster backup sets, backups and restores for the admin and groupadmin roles.
 * Each action limits access by checking the target group or account against those returned for the
 * caller's CallContext. A backup set links a backup group to a cluster, which is found or created
 * by InstallationId, and deleting a cluster's last live set soft-deletes the cluster too. Backup
 * and restore reports find the cluster through the first non-deleted backup set of the account's
 * group and save a trace row, treating a duplicate-key insert as success.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Kubernetes
{
	[Authorize(Roles = "admin,groupadmin")]
	[Route("api/kubernetes")]
	public class ClustersController : ASBaseDbApiController
	{
		public ClustersController(IDbAccess dbAccess)
			: base(dbAccess)
		{
		}

		/// <summary>
		/// The 201 response carries the new set id and a location URL built from the request's Host
		/// header with an https scheme.
		/// </summary>
		[HttpPost("BackupSets")]
		public IActionResult CreateBackupSet([FromBody] dtoKubernetesClusterBackupSetCreate backupSet)
		{
			if (DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupSet.BackupGroupId) == null)
			{
				return BadRequest("Group ID must match an existing group");
			}

			var cluster = GetOrCreateClusterEntity(backupSet.Cluster);
			var entity = new KubernetesClusterBackupSet
			{
				BackupGroupId = backupSet.BackupGroupId,
				ClusterId = cluster.Id,
				Deleted = false
			};
			entity.Save();

			return Created(
				"https://{0}/api/kubernetes/BackupSets/{1}".FormatWith(Request.Headers.Host, entity.Id),
				entity.Id);
		}

		/// <summary>
		/// Single throws if more than one cluster shares the InstallationId. A matching cluster
		/// whose Deleted is anything but false is revived and saved, so it keeps its id instead of
		/// a new row being created. Name is set only on creation; a later request with another name
		/// leaves it unchanged.
		/// </summary>
		private static KubernetesCluster GetOrCreateClusterEntity(dtoKubernetesClusterCreate cluster)
		{
			var clusters = new KubernetesClusterCollection().Where(KubernetesCluster.Columns.InstallationId, cluster.InstallationId).Load();
			if (clusters.Any())
			{
				var existing = clusters.Single();
				if (existing.Deleted != false)
				{
					existing.Deleted = false;
					existing.Save();
				}
				return existing;
			}

			var entity = new KubernetesCluster
			{
				InstallationId = cluster.InstallationId,
				Name = cluster.Name,
				Deleted = false
			};
			entity.Save();

			return entity;
		}

		[HttpGet("BackupSets/{Id}")]
		public IActionResult GetBackupSet([FromRoute(Name = "Id")] int id)
		{
			// The set is loaded before the visibility check, so a set in a group the caller can't
			// see returns the same 404 as a missing one.
			var entity = new KubernetesClusterBackupSetCollection().Where(KubernetesClusterBackupSet.Columns.Id, id).Load().SingleOrDefault();
			if (entity == null)
			{
				return NotFound();
			}
			if (DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == entity.BackupGroupId) == null)
			{
				return NotFound();
			}

			// Deleted sets and clusters are still returned, with their Deleted flags carried in
			// the dto.
			var cluster = entity.KubernetesCluster;
			var dto = new dtoKubernetesClusterBackupSetGet
			{
				Id = entity.Id,
				Cluster = new dtoKubernetesClusterGet
				{
					Id = cluster.Id,
					InstallationId = cluster.InstallationId,
					Name = cluster.Name,
					Deleted = cluster.Deleted,
				},
				Deleted = entity.Deleted
			};

			return Ok(dto);
		}

		/// <summary>
		/// A soft delete: the flag is set and saved, and the row stays.
		/// </summary>
		[HttpDelete("BackupSets/{Id}")]
		public IActionResult DeleteBackupSet([FromRoute(Name = "Id")] int id)
		{
			var backupSet = new KubernetesClusterBackupSetCollection().Where(KubernetesClusterBackupSet.Columns.Id, id).Load().SingleOrDefault();
			if (backupSet == null)
			{
				return NotFound();
			}

			if (DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupSet.BackupGroupId) == null)
			{
				return NotFound();
			}

			backupSet.Deleted = true;
			backupSet.Save();

			// Also delete cluster if this backup set was the last remaining child
			var otherClusterBackupSets = new KubernetesClusterBackupSetCollection()
				.Where(KubernetesClusterBackupSet.Columns.Id, SubSonic.Comparison.NotEquals, backupSet.Id)
				.Where(KubernetesClusterBackupSet.Columns.ClusterId, backupSet.ClusterId)
				.Where(KubernetesClusterBackupSet.Columns.Deleted, false)
				.Load();
			if (otherClusterBackupSets.Any())
			{
				return Ok();
			}

			// No other backup sets, so delete the cluster too
			var cluster = backupSet.KubernetesCluster;
			cluster.Deleted = true;
			cluster.Save();

			return Ok();
		}

		[HttpPost("Backups")]
		public IActionResult CreateClusterBackup([FromBody] dtoKubernetesClusterBackupCreate backup)
		{
			// Matching compares the stored Guid string with Guid.ToString(), which produces the
			// lowercase hyphenated form, so stored values must use that format to match.
			var backupAccount = DbAccess.BackupAccount.GetAccountsForUser(GetCallContext()).SingleOrDefault(b => b.Guid == backup.BackupAccountGuid.ToString());
			if (backupAccount == null)
			{
				return BadRequest("Account ID must match an existing account");
			}

			var backupGroup = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupAccount.BackupGroupId);
			if (backupGroup == null)
			{
				return BadRequest("Group ID must match an existing group");
			}

			// When a group has several live backup sets, whichever loads first supplies the
			// cluster for the trace.
			var backupSet = new KubernetesClusterBackupSetCollection().Where(KubernetesClusterBackupSet.Columns.BackupGroupId, backupGroup.Id).Where(KubernetesClusterBackupSet.Columns.Deleted, false).Load().FirstOrDefault();
			if (backupSet == null)
			{
				return BadRequest("Backup Set must match an existing backup set");
			}

			try
			{
				// LogDateTime comes from the server clock in UTC; every other field is copied from
				// the posted dto.
				var entity = new KubernetesClusterBackupTrace
				{
					LogDateTime = DateTime.UtcNow,
					ClusterId = backupSet.ClusterId,
					BackupAccountId = backupAccount.Id,
					BackupDate = backup.BackupDate,
					KubernetesVersion = backup.KubernetesVersion,
					NodeCount = backup.NodeCount,
					Status = backup.Status,
					StatusMessage = backup.StatusMessage,
					Duration = backup.Duration,
					BackupSize = backup.BackupSize,
					BackupHasErrors = backup.BackupHasErrors,
					BackupHasWarnings = backup.BackupHasWarnings,
				};
				entity.Save();
			}
			catch (Microsoft.Data.SqlClient.SqlException ex)
			{
				// Duplicates are recognised only by the SQL Server message prefix; any other
				// SqlException propagates.
				if (ex.Message.StartsWith("Cannot insert duplicate key"))
				{
					// It's fine; someone has already logged this backup
					return Ok();
				}

				throw;
			}

			return Ok();
		}

		[HttpPost("Restores")]
		public IActionResult CreateClusterRestore([FromBody] dtoKubernetesClusterRestoreCreate restore)
		{
			// Resolves the account, group and backup set the same way as CreateClusterBackup, and
			// writes a restore trace instead.
			var backupAccount = DbAccess.BackupAccount.GetAccountsForUser(GetCallContext()).SingleOrDefault(b => b.Guid == restore.BackupAccountGuid.ToString());
			if (backupAccount == null)
			{
				return BadRequest("Account ID must match an existing account");
			}

			var backupGroup = DbAccess.BackupGroup.GetGroupsForUser(GetCallContext()).SingleOrDefault(g => g.Id == backupAccount.BackupGroupId);
			if (backupGroup == null)
			{
				return BadRequest("Group ID must match an existing group");
			}

			var backupSet = new KubernetesClusterBackupSetCollection().Where(KubernetesClusterBackupSet.Columns.BackupGroupId, backupGroup.Id).Where(KubernetesClusterBackupSet.Columns.Deleted, false).Load().FirstOrDefault();
			if (backupSet == null)
			{
				return BadRequest("Backup Set ID must match an existing backup set");
			}

			try
			{
				var entity = new KubernetesClusterRestoreTrace
				{
					LogDateTime = DateTime.UtcNow,
					ClusterId = backupSet.ClusterId,
					BackupAccountId = backupAccount.Id,
					RestoreDate = restore.RestoreDate,
					BackupDate = restore.BackupDate,
					Status = restore.Status,
					StatusMessage = restore.StatusMessage,
					Duration = restore.Duration,
					RestoreSize = restore.RestoreSize,
					RestoreHasErrors = restore.RestoreHasErrors,
					RestoreHasWarnings = restore.RestoreHasWarnings,
				};
				entity.Save();
			}
			catch (Microsoft.Data.SqlClient.SqlException ex)
			{
				if (ex.Message.StartsWith("Cannot insert duplicate key"))
				{
					// It's fine; someone has already logged this restore
					return Ok();
				}

				throw;
			}

			return Ok();
		}
	}
}
