/*
 * Validates and applies storage size limits for backup groups and collections, and raises the
 * limits of accounts that are over their limit. SetGroupLimit loads the group entity and checks
 * the new size against used space, the group's own default account limit and the parent's free
 * space, all through IGroupManager. It then either saves MaxSize or, for a collection's
 * descendants, calls a stored procedure. SetGroupAccountLimit streams over-limit accounts from a
 * stored procedure and raises each one to its recommended limit while a running per-group
 * free-space total allows it. Both methods log the acting user from the CallContext and report bad
 * input by throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Group
{
	public class ASGroupApiService : IASGroupApiService
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public ASGroupApiService(IGroupManager groupManager)
		{
			GroupManager = groupManager;
		}

		private IGroupManager GroupManager { get; }

		/// <summary>
		/// A maxSizeGB of zero or less means an automatic limit, and negative values are clamped to
		/// 0 before any check runs.
		/// </summary>
		public void SetGroupLimit(int id, int maxSizeGB, bool setChildren, CallContext callContext)
		{
			var group = new BackupGroup(id);
			// Rejects any id that loads no stored row, is deleted, has type 0 or has no parent.
			// The parent id is needed later for the free-space check.
			if (group.IsNew || group.Deleted || group.GroupType == 0 || !group.ParentId.HasValue)
			{
				throw new ArgumentException("The specified id is not a valid group or collection", "id");
			}

			if (maxSizeGB < 0)
			{
				maxSizeGB = 0;
			}
			// With setChildren only the automatic limit is accepted. The stored procedure applies
			// it to every descendant, and this group's own MaxSize is not saved in this branch.
			if (setChildren)
			{
				if (group.GroupType != 1)
				{
					throw new ArgumentException("The specified group Id is not a valid collection", "id");
				}
				if (maxSizeGB > 0)
				{
					throw new ArgumentException("Only an automatic size limit is permitted when setting the limit of all children in a collection", "maxSizeGB");
				}
				SPs.SetCollectionChildrenToAutoLimit(id, callContext.UserName, callContext.RemoteAddress).Execute();
				var groupPath = SPs.GetGroupPathById(id).ExecuteScalar<string>();
				_logger.Info("{0} set the limit for all descendants of collection {1} to automatic", callContext.UserName, groupPath);
			}
			else
			{
				// The checks below run only for a positive size, so setting 0 skips them all.
				if (maxSizeGB > 0)
				{
					double usedSpaceGB = GroupManager.GetUsedSpaceGB(id);
					if (usedSpaceGB > maxSizeGB)
					{
						throw new ArgumentException(string.Format("The MaxSize cannot be set to {0} GB; at least {1} GB is required", maxSizeGB, usedSpaceGB), "maxSizeGB");
					}
					// The 1024L operand makes this long arithmetic. For example, 50 GB gives 51200
					// MB, which is compared with DefaultLimit, a value the message reports in MB.
					long maxSizeMB = maxSizeGB * 1024L;
					if (group.DefaultLimit > maxSizeMB)
					{
						throw new ArgumentException(string.Format("The DefaultLimitMB of {0} MB must not exceed the maximum size of {1} MB ({2} GB)", group.DefaultLimit, maxSizeMB, maxSizeGB), "maxSizeGB");
					}
					// The parent's free space leaves out this group's own share, so that share is
					// added back: MaxSize if it is positive, otherwise the used space. Example:
					// parent free 10 GB with MaxSize 40 gives 50, so 50 GB is allowed; with
					// MaxSize 0 and 30 GB used it gives 40, so 50 GB throws.
					double freeSpaceGB = GroupManager.GetFreeSpaceGB(group.ParentId.Value);
					// A free-space value that truncates to int.MaxValue skips the parent
					// restriction entirely.
					if ((int)freeSpaceGB != int.MaxValue)
					{
						if (group.MaxSize > 0)
						{
							freeSpaceGB += group.MaxSize;
						}
						else
						{
							freeSpaceGB += usedSpaceGB;
						}
						if (maxSizeGB > freeSpaceGB)
						{
							throw new ArgumentException(string.Format("The MaxSize is restricted by the free space in the parent collection.  It cannot be greater than {0} GB", freeSpaceGB), "maxSizeGB");
						}
					}
				}
				group.MaxSize = maxSizeGB;
				group.Save();
				bool isGroup = group.GroupType == 2;
				var groupPath = SPs.GetGroupPathById(id).ExecuteScalar<string>();
				// A size of 0 is logged as automatic; for a collection the log also notes that
				// descendants keep their limits.
				var limitText = maxSizeGB > 0 ? string.Format("{0} GB", maxSizeGB) : isGroup ? "automatic" : "automatic (descendants remain unchanged)";
				var groupTypeText = isGroup ? "group" : "collection";
				_logger.Info("{0} set the limit for {1} {2} to {3}", callContext.UserName, groupTypeText, groupPath, limitText);
			}
		}

		/// <summary>
		/// An id above 0 is validated and logged as a single group or collection; otherwise the log
		/// names the whole platform. In both cases the id is passed on to GetOverLimitAccounts.
		/// </summary>
		public void SetGroupAccountLimit(int id, CallContext callContext)
		{
			if (id > 0)
			{
				var group = new BackupGroup(id);
				if (group.IsNew || group.Deleted || group.GroupType == 0 || !group.ParentId.HasValue)
				{
					throw new ArgumentException("The specified id is not a valid group or collection", "id");
				}

				bool isGroup = group.GroupType == 2;
				string groupPathById = SPs.GetGroupPathById(id).ExecuteScalar<string>();
				string groupTypeText = isGroup ? "group" : "collection";
				_logger.Info("{0} setting the limits for all accounts in {1} {2} which are over their limit", callContext.UserName, groupTypeText, groupPathById);
			}
			else
			{
				_logger.Info("{0} setting the limits for all accounts on the Storage Platform which are over their limit", callContext.UserName);
			}
			// Caches the remaining free MB per group, so later accounts in the same group see the
			// space taken by earlier updates. An entry is written only after a successful update.
			var freeSpaceByGroup = new Dictionary<int, double>();
			int updatedCount = 0;
			int failedCount = 0;
			bool groupLimitReached = false;
			using (IDataReader overLimitAccounts = SPs.GetOverLimitAccounts(id).GetReader())
			{
				while (overLimitAccounts.Read())
				{
					// Columns are read by ordinal, so the stored procedure's column order must
					// stay fixed.
					int accountId = overLimitAccounts.GetInt32(0);
					int backupGroupId = overLimitAccounts.GetInt32(2);
					int accountState = overLimitAccounts.GetInt32(3);

					// Only rows with state 3 are handled; other rows count as neither updated nor
					// failed.
					if (accountState == 3)
					{
						string accountDescription = overLimitAccounts.GetString(4);
						int currentLimitMB = overLimitAccounts.GetInt32(5);
						int recommendedLimitMB = overLimitAccounts.GetInt32(8);
						if (!freeSpaceByGroup.TryGetValue(backupGroupId, out var freeSpaceMB))
						{
							_logger.Trace("GetFreeSpace for {0}", backupGroupId);
							freeSpaceMB = GroupManager.GetFreeSpaceGB(backupGroupId) * 1024.0;
						}
						// The account's current limit is already counted as used, so it is added
						// back. Example: 500 MB free, 1000 current, 1800 recommended gives 1500,
						// which is less than 1800 and fails; with 1200 recommended the account is
						// updated and 300 MB is cached.
						double availableMB = freeSpaceMB + currentLimitMB;
						if (availableMB < recommendedLimitMB)
						{
							_logger.Warn("{0} account limit cannot be changed from {1} MB to {2} MB because there is {3} free space in the group", accountDescription, currentLimitMB, recommendedLimitMB, (freeSpaceMB > 0.0) ? $"only {freeSpaceMB} MB" : "no");
							failedCount++;
							groupLimitReached = true;
						}
						else
						{
							BackupAccount entity = new BackupAccount(accountId);
							// An account that loads as new or deleted is skipped without being
							// counted.
							if (!entity.IsNew && !entity.Deleted)
							{
								entity.Limit = recommendedLimitMB;
								entity.OverLimit = 0L;
								entity.Save();
								freeSpaceByGroup[backupGroupId] = availableMB - recommendedLimitMB;
								_logger.Info("{0} account limit changed from {1} MB to {2} MB", accountDescription, currentLimitMB, recommendedLimitMB);
								updatedCount++;
							}
						}
					}
				}
				overLimitAccounts.Close();
			}
			_logger.Debug("Account Limit for {0} accounts were set", updatedCount);
			// The method returns normally only when at least one account was updated and none
			// failed. Every other outcome, including having no eligible rows, ends in a 400.
			if (failedCount == 0 && updatedCount > 0)
			{
				return;
			}

			var text = groupLimitReached ? "Group limit reached; " : string.Empty;
			if (_logger.IsDebugEnabled)
			{
				_logger.Debug(text + Formatting.QuantStr(failedCount, "account") + " could not be updated");
			}
			// When nothing was updated the message drops the failure count.
			if (updatedCount == 0)
			{
				throw new HttpException(400, text + "No accounts could be updated");
			}

			throw new HttpException(400, text + Formatting.QuantStr(failedCount, "account") + " could not be updated");
		}
	}
}
