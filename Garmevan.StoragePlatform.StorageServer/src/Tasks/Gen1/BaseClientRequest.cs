/*
 * Validates an incoming client request for a generation 1 task while the object is being
 * constructed, and replies to the client with a one-byte status on its stream. The constructor
 * loads the account state, then rejects accounts above generation 2 and accounts that are part-way
 * through a conversion. It then checks the user key, adding the legacy keys when the request is a
 * LegacyClientRequest. A good key gets an authenticated or token-mismatch reply; a bad key gets a
 * failure byte and an exception. Subclasses build on the Request and Client accessors and the
 * locked and Backup Operator helpers.
 */
using System;
using System.Security.Authentication;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
	public class BaseClientRequest : Base
	{
		private readonly IClientProxy client;
		private readonly IClientRequest request;

		public BaseClientRequest(IClientProxy client, IClientRequest request)
		{
			this.client = client;
			this.request = request;
			// This runs before the checks below, which read accountSettings and localSettings.
			Initialise(request.AccountGuid);
			if (accountSettings != null && accountSettings.Generation > 2)
			{
				// Each rejection path writes its status byte before it throws, so the client still
				// gets a reply even though construction fails.
				client.IOStream.WriteUInt8(8);
				throw new ApplicationException("This task is not compatible with a generation {0} account".FormatWith(accountSettings.Generation));
			}
			if (localSettings != null && localSettings.ConversionStage != 0L)
			{
				client.IOStream.WriteUInt8(10);
				throw new AccountLockedException(string.Format(Resources.Account_x_is_locked_busy_with_y, GroupAccountName ?? accountGuid, ActivityType.ServingFiles.GetDescription(), LogContext));
			}
			LegacyClientRequest legacyClientRequest = request as LegacyClientRequest;
			byte[] userKeyLegacy = legacyClientRequest?.UserKeyLegacy1;
			byte[] userKeyLegacy2 = legacyClientRequest?.UserKeyLegacy2;
			if (CheckDataKey(request.UserKey, userKeyLegacy, userKeyLegacy2))
			{
				SPResponseCode sPResponseCode = SPResponseCode.Authenticated;
				string value = Request.Properties.GetValueOrDefault("lastbackuptoken");
				string syncToken = localSettings.SyncToken;
				// A mismatch counts only when both tokens are present and they differ; an empty
				// token on either side passes silently.
				if (!value.IsNullOrEmpty() && !syncToken.IsNullOrEmpty() && !value.Equals(syncToken))
				{
					LogWarn(Resources.Sync_tokens_do_not_match_User_possibly_backing_up_from_a_different_machine);
					// After a mismatch, clients older than protocol 53 are still answered
					// Authenticated; from 53 on they receive TokenMismatch.
					if (request.ProtocolVersion >= 53)
					{
						sPResponseCode = SPResponseCode.TokenMismatch;
					}
				}
				client.IOStream.WriteUInt8((byte)sPResponseCode);
				return;
			}
			// Only a key that fails CheckDataKey reaches this failure byte and exception.
			client.IOStream.WriteUInt8(13);
			throw new AuthenticationException("Incorrect UserKey supplied for account {0}".FormatWith(GroupAccountName));
		}

		public override void Terminate(bool removeFromQueue)
		{
			base.Terminate(removeFromQueue);
			// Closing errors are logged at Debug and swallowed, so a failed close does not escape
			// Terminate.
			try
			{
				LogTrace("Closing client connection");
				client.IOStream.Close();
				LogTrace("Closed client connection");
			}
			catch (Exception ex)
			{
				LogException(NLog.LogLevel.Debug, "Error while disposing client connection: " + ex.Message, ex);
			}
		}

		protected internal override string GroupAccountName
		{
			get
			{
				string groupAccountName = base.GroupAccountName;
				// When the base name is just the account GUID, a readable name is built instead by
				// joining the request's group and account names with
				// Globals.GroupAccountSeparator.
				if (groupAccountName == accountGuid)
				{
					groupAccountName = request.GroupName + Globals.GroupAccountSeparator + request.AccountName;
				}
				return groupAccountName;
			}
		}

		public IClientRequest Request => request;

		protected IClientProxy Client => client;

		protected override void SetThreadPriority()
		{
			Thread.CurrentThread.Priority = ThreadPriority.Normal;
		}

		protected void TellClientAccountIsLocked()
		{
			if (client != null)
			{
				client.IOStream.WriteByte(26);
				LogWarn(Resources.Account_is_locked);
			}
		}

		protected bool CheckBOMode()
		{
			// This returns false only when the request and the account both specify a mode and the
			// two differ; a missing value on either side passes.
			if (Request.BackupOperatorEnabled.HasValue && accountSettings.BackupOperator.HasValue && Request.BackupOperatorEnabled.Value != accountSettings.BackupOperator.Value)
			{
				if (accountSettings.BackupOperator.Value)
				{
					LogWarn("Backup Operator mode set for existing backups - Backup Client must use BO mode");
				}
				else
				{
					LogWarn("Backup Operator mode not set for existing backups - Backup Client must use non-BO mode");
				}
				return false;
			}
			return true;
		}
	}
}
