/*
 * Carries out the session operations that the REST handler delegates: creating, listing, deleting
 * and extending HTTP sessions through ISPSessionManager, and verifying backup-account keys. Key
 * verification reads the named accounts with a SubSonic select and checks each supplied key
 * against the stored fixed key. Each verified key is handed to the data key manager, and its
 * account guid is added to the caller's session, which is saved at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;
using SubSonic;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public class ASSessionsApiService : IASSessionsApiService
    {
        public ASSessionsApiService(IASDataKeyManager asDataKeyManager, ISPSessionManager sessionManager)
        {
            ASDataKeyManager = asDataKeyManager;
            SessionManager = sessionManager;
        }

        private IASDataKeyManager ASDataKeyManager { get; }

        private ISPSessionManager SessionManager { get; }

        public HttpSession CreateSession(CallContext callContext, HttpSessionType sessionType, TimeSpan ttl, Dictionary<string, string> properties)
        {
            var session = SessionManager.CreateSession(sessionType, ttl, callContext, properties);
            // A once-off session inherits the caller's bearer token, tenant id and IMS tokens when
            // the current session has a bearer token. This copy must happen before SaveSession
            // below so that it is stored.
            if (sessionType == HttpSessionType.OnceOff)
            {
                if (callContext.Session != null && callContext.Session.HasBearerToken)
                {
                    session.BearerToken = callContext.Session.BearerToken;
                    session.TenantId = callContext.Session.TenantId;
                    session.ImsTokensJson = callContext.Session.ImsTokensJson;
                }
            }
            session.SaveSession();
            _logger.Debug(Strings.Conversion.GetDescription(sessionType) + " sessions created for " + callContext.UserName + " valid for " + Dates.TimePeriod(session.SessionTtl));
            return session.GetDto();
        }

        public IEnumerable<HttpSession> GetSessions(CallContext callContext)
        {
            // The Select is deferred, so DTOs are built only when the caller enumerates the
            // result.
            return SessionManager.GetSessions(callContext.UserName).Select(s => s.GetDto(true));
        }

        public void DeleteSession(CallContext callContext, string sessionId)
        {
            // The delete goes ahead only when the session exists and belongs to the caller by a
            // SameText user-name comparison. An unknown id, or another user's id, does nothing and
            // reports nothing.
            if (SessionManager.TryGetSession(sessionId, out var session) && Strings.Comparison.SameText(session.UserName, callContext.UserName))
            {
                SessionManager.DeleteSession(SPHttpSession.GetSessionNameFromId(sessionId));
            }
        }

        public DateTime TouchSession(string sessionId)
        {
            // When TryGetSession fails, a KeyNotFoundException is thrown; the handler turns it
            // into a 404. On success the session's expiry time is returned.
            if (!SessionManager.TryGetSession(sessionId, out var session, s => s.NeedsToBeTouched(1)))
            {
                throw new KeyNotFoundException("SessionId not found");
            }
            return session.Expire;
        }

        public void VerifyAccountKeys(CallContext callContext, Dictionary<string, string> keys)
        {
            // The list is created on demand so that verified guids can be added below.
            if (callContext.Session.AuthorisedAccounts == null)
            {
                callContext.Session.AuthorisedAccounts = new List<string>();
            }

            // Get info on what the backup accounts actually are
            var reader = new Select(
                    BackupAccountInfo.Columns.Guid,
                    BackupAccountInfo.Columns.FixedKey,
                    BackupAccountInfo.Columns.StorageServerGuid,
                    BackupAccountInfo.Columns.BackupGroup,
                    BackupAccountInfo.Columns.AccountName
                )
                .From(BackupAccountInfo.Schema)
                .Where(BackupAccountInfo.Columns.Guid)
                .In(keys.Keys)
                .ExecuteReader();

            int verifiedCount;
            byte[] dataKey = null;
            bool legacyFormat = false;
            try
            {
                verifiedCount = 0;
                while (reader.Read())
                {
                    string guid = reader.GetString(0);
                    string fixedKey = reader.GetString(1);
                    string storageServerGuid = reader.GetString(2);

                    // The supplied key string is UTF-8 encoded before it is checked against the
                    // stored fixed key.
                    var accountDataKey = Strings.Conversion.ToUtf8(keys[guid]);
                    if (!SPUtils.TryGetDataKey(fixedKey, guid, accountDataKey, out dataKey, out legacyFormat))
                    {
                        // A key that fails is logged by group and account name and skipped; it
                        // does not stop the other accounts from being checked.
                        _logger.Warn("Backup Account key for '" + reader.GetString(3) + @"\" + reader.GetString(4) + "' did not verify");
                        continue;
                    }

                    // The keys are stored before the guid is marked as authorised in the session.
                    ASDataKeyManager.SaveKeys(storageServerGuid, guid, dataKey, accountDataKey);

                    callContext.Session.AuthorisedAccounts.Add(guid);
                    verifiedCount++;
                }
                if (verifiedCount > 0)
                    _logger.Info("Backup Account keys were verified for " + verifiedCount.QuantStr("account"));
            }
            finally
            {
                // The reader is closed and the session saved even if an exception is thrown, so
                // guids authorised before a failure are kept.
                reader.Close();
                callContext.Session.SaveSession();
            }

        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
