namespace Garmevan.StoragePlatform.Common
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization;
    using Enums;
    using Exceptions;
    using Newtonsoft.Json;
    using NLog;
    using Renvinex.Utilities;
    using Renvinex.Utilities.Collections;
    using Renvinex.Utilities.Exceptions;
    using Renvinex.Utilities.Strings;
    using Formatting = Renvinex.Utilities.Strings.Formatting;
    using Renvinex.Utilities.Cryptography;
    using Interface;
    using Web;
    using static Constants;
    using static Globals;
    using static StoragePlatformFlags;

    /// <summary>
    /// Session manager primarily about online sessions using <see cref="SPHttpSession"/> and <see cref="SPHttpOtcSession"/>.
    /// </summary>
    /// <remarks><para>NOTE: Making a class that implements this interface can be complicated as each following method is virtual.
    /// Use this as an example when TaskManager is internally class based.</para>
    /// <example>
    /// <code>
    /// public MyNewSessionManager() : base(() => TasksSupport.TaskManager)
    /// {
    ///     Logger.Trace("Class lifetime - creating MyNewSessionManager");
    /// }
    /// </code>
    /// </example></remarks>
    public class SPSessionManager : ISPSessionManager
    {
        /// <summary>
        /// Global object for all logging from this class
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A collection of all sessions for all user. Only sessions issued through StorageServerService are recognized.
        /// </summary>
        protected static readonly ConcurrentDictionary<string, SPHttpSession> UserSessions = new ConcurrentDictionary<string, SPHttpSession>();

        /// <summary>
        /// A lazy property holding the task manager. Necessary to avoid circular reference. The property should be static
        /// and injected into the derived class. For .NET Core use static member
        /// <code>
        /// return new Lazy&lt;ISPTaskManager>(() => controller.HttpContext.RequestServices.GetService(typeof(ISPTaskManager)) as ISPTaskManager);
        /// </code>
        /// whereas .NET Framework will use the Globals.TaskManager
        /// <code>
        /// return new Lazy&lt;ISPTaskManager>(() => Globals.TaskManager);
        /// </code>
        /// </summary>
        private Lazy<ISPTaskManager> _taskManager;

        private ISPTaskManager TaskManager => _taskManager.Value;

        /// <inheritdoc />
        /// <summary>
        /// Create a new Http Session Manager
        /// <example>
        /// <code>
        /// public MyNewSessionManager() : base(() => TasksSupport.TaskManager)
        /// {
        ///     Logger.Trace("Class lifetime - creating MyNewSessionManager");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="taskManager">the lazy task manager to inject</param>
        public SPSessionManager(Lazy<ISPTaskManager> taskManager)
        {
            Logger.Trace("Class lifetime - creating SPSessionManager");

            _taskManager = taskManager;
        }

        /// <inheritdoc />
        /// <summary>
        /// Try to get a session for a session Id.
        /// </summary>
        /// <param name="sessionId">session Id to identify an active session.</param>
        /// <param name="session">the session object belonging to the session Id</param>
        /// <param name="mustTouchSession">a function to determine if a session must be touched.</param>
        /// <returns></returns>
        public bool TryGetSession(string sessionId, out SPHttpSession session, Func<SPHttpSession, bool> mustTouchSession = null)
        {
            if (sessionId != null)
            {
                var sessionName = SPHttpSession.GetSessionNameFromId(sessionId);
                if (!UserSessions.TryGetValue(sessionName, out session))
                {
                    session = GetSavedSession(sessionName, sessionId);
                }
                if (session != null)
                {
                    // A OnceOff session is removed on its first lookup, yet true is still returned
                    // with the session, so the caller gets exactly one use of it.
                    if (session.SessionType == HttpSessionType.OnceOff ||
                        session.Expire < DateTime.UtcNow)
                    {
                        /* A OnceOff session expires after first use
                         * If the session has expired we shouldn't be trying to use it again. */
                        session.Authenticated = false;
                        // Removal happens before cleanup so no concurrent lookup can find the
                        // session while its context is being disposed.
                        UserSessions.TryRemove(session.SessionName, out _);
                        // The context is disposed but left on the session, because the caller
                        // still receives this session object.
                        DisposeSessionContext(session, false);
                        CleanupExpiredSession(session);
                    }
                    else if (mustTouchSession == null || mustTouchSession(session))
                    {
                        // With no predicate the touch is forced; with a predicate that returned
                        // true, TouchSession still applies its own 60-unit threshold check.
                        TouchSession(session, mustTouchSession == null);
                    }
                    return true;
                }
            }
            else
            {
                session = null;
            }

            // Reached both for a null id and for a name found neither in memory nor as an
            // unexpired file.
            return false;
        }

        /// <inheritdoc />
        /// <summary>
        /// Try to retrieve a saved session from the drive. If the session does not, a null will be returned.
        /// </summary>
        /// <param name="sessionName">Name of the session. This is also the file name for the session.</param>
        /// <param name="sessionId">the session identity which MUST be constructed from the session name #Access_Token#Password</param>
        /// <returns>SPHttpSession, otherwise null</returns>
        public virtual SPHttpSession GetSavedSession(string sessionName, string sessionId)
        {
            // The file's last write time stores the session's expiry, so a file whose timestamp
            // has already passed is treated as absent and null is returned.
            var sessionFile = new FileInfo(Formatting.CombinePath(BaseSettings.SessionsPath, sessionName));
            SPHttpSession session = null;

            if (sessionFile.Exists && sessionFile.LastWriteTimeUtc > DateTime.UtcNow)
            {
                using (var stream = Storage.ReadFile(sessionFile.FullName, FileShare.ReadWrite))
                {
                    var serializer = new DataContractSerializer(typeof(SPHttpSession));
                    session = (SPHttpSession)serializer.ReadObject(stream);
                    // The id is not taken from the file; it comes from the caller's session id,
                    // which is also the key for decrypting the stored password and tokens below.
                    session.Id = new Guid(sessionId);
                    // Expiry is rebuilt from the file timestamp, which TouchSession keeps in step
                    // with the in-memory expiry.
                    session.Expire = sessionFile.LastWriteTimeUtc;
                    if (!session.PasswordEnc.IsNullOrEmpty())
                    {
                        // Decryption uses the full session id as key material, so a wrong id for a
                        // matching name fails here instead of producing a usable session.
                        session.Password = session.PasswordEnc.DecryptWithAesGCM(sessionId);
                    }

                    if (!session.ImsTokensJsonEnc.IsNullOrEmpty())
                    {
                        session.ImsTokensJson = session.ImsTokensJsonEnc.DecryptWithAesGCM(sessionId);
                    }
                }

                // A restored session is cached so later lookups by the same name skip the disk
                // read.
                UserSessions[sessionName] = session;
            }

            return session;
        }

        /// <inheritdoc />
        /// <summary>
        /// Get all sessions for a specific user.
        /// </summary>
        /// <param name="forUser">User to query for sessions.</param>
        /// <returns></returns>
        public IEnumerable<SPHttpSession> GetSessions(string forUser)
        {
            // ToList takes a snapshot so callers can enumerate while other threads add or remove
            // sessions.
            return UserSessions.Values.Where(session => session.UserName == forUser).ToList();
        }

        /// <inheritdoc />
        /// <summary>
        /// Get sessions for all users.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SPHttpSession> GetSessions()
        {
            return UserSessions.Values.Select((session) => session).ToList();
        }

        /// <inheritdoc />
        /// <summary>
        /// Touch a HTTP session with a new expiry date based on its Session TTL.
        /// <para>NOTE: If a session has a low TTL then touch will always extend the expiry</para>
        /// Will not update the backing session file generated by <see cref="SaveSession"/> call.
        /// </summary>
        /// <param name="session">session object that is expiring</param>
        /// <param name="checkIfTouchIsNeeded">check for valid TTL</param>
        public virtual void TouchSession(SPHttpSession session, bool checkIfTouchIsNeeded = true)
        {
            // Skips the work when NeedsToBeTouched reports the session is not close enough to
            // expiry, limiting file timestamp writes.
            if (checkIfTouchIsNeeded && !session.NeedsToBeTouched(60))
            {
                return;
            }

            var now = DateTime.UtcNow;
            session.LastAccessed = now;
            // For example, a 20-minute TTL touched at 10:00 UTC moves expiry to 10:20 UTC.
            session.Expire = now + session.SessionTtl;

            var sessionFile = new FileInfo(Formatting.CombinePath(BaseSettings.SessionsPath, session.SessionName));
            // Memory-only sessions have no file, so only the in-memory expiry is extended.
            if (!sessionFile.Exists)
            {
                return;
            }

            try
            {
                // Writing the expiry as the file timestamp lets GetSavedSession and PurgeSessions
                // read expiry without opening the file.
                sessionFile.LastWriteTimeUtc = session.Expire;
            }
            catch (Exception ex)
            {
                // A failed timestamp write only shortens the saved copy's life; the in-memory
                // session stays valid, so it is logged, not rethrown.
                Logger.Debug(ex, "Error touching session file {0}", sessionFile.Name);
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Add a new session to the session list.
        /// </summary>
        /// <param name="sessionType">type of session created during user authentication</param>
        /// <param name="timeToLive">The duration th session should exist on the storage platform from Now.</param>
        /// <param name="callContext">the call context from which the session will retrieve details</param>
        /// <param name="properties">an optional dictionary of key-value pairs on call context related data.</param>
        /// <param name="saveSession">Should the session be saved or (true) default or retained in memory only (false)</param>
        /// <param name="checkForPassword">When true, a caller that came in on a session without a password (and without a bearer token) gets no new session.</param>
        /// <returns></returns>
        public virtual SPHttpSession CreateSession(HttpSessionType sessionType, TimeSpan timeToLive, CallContext callContext,
            Dictionary<string, string> properties = null, bool saveSession = true, bool checkForPassword = true)
        {
            SPHttpSession session;

            if (checkForPassword && callContext.Session != null && callContext.Password.IsNullOrEmpty() && !callContext.IsTenantOrBearerUser)
            {
                throw new HttpException(401, "A session without a password cannot create another session");
            }

            switch (sessionType)
            {
                case HttpSessionType.Backup:
                    // Throws HttpException 403 when the backupDate query parameter is absent, so
                    // no session is created or cached.
                    session = CreateBackupSession(callContext);
                    break;
                case HttpSessionType.UploadSnapshot:
                    session = new SPHttpSnapshotSession();
                    break;
                case HttpSessionType.RemoteTunnel:
                    session = new SPHttpTunnelSession();
                    break;
                case HttpSessionType.InstantData:
                    session = new SPHttpInstantDataSession();
                    break;
                default:
                    session = new SPHttpSession();
                    break;
            }

            /* session base data that we are going to use including the session key.
             * The key is random data which is then encrypted using the client passphrase and will then
             * decrypted using the passphrase we have stored in the database for the client. */
            session.Id = Guid.NewGuid();
            session.UserName = callContext.UserName;
            session.Password = callContext.Password;
            session.RemoteAddress = callContext.RemoteAddress;
            session.QueryString = WebUtility.UrlDecode(callContext.Request.QueryStringEncoded);
            session.Expire = DateTime.UtcNow.Add(timeToLive);
            session.SessionType = sessionType;
            session.SessionTtl = timeToLive;
            session.Properties = properties;
            // A fresh 32-byte random key is made for every session.
            session.SessionKey = new byte[32].FillWithRandomData();

            // Bearer token details are copied only when the calling context already holds a
            // session with a bearer token.
            if (callContext.Session!=null && callContext.Session.HasBearerToken)
            {
                session.BearerToken = callContext.Session.BearerToken;
                session.TenantId = callContext.Session.TenantId;
                session.ImsTokensJson = callContext.Session.ImsTokensJson;
            }

            var sessionName = session.SessionName;
            // The session is cached before saving, so a save failure still leaves it in memory.
            UserSessions[sessionName] = session;
            // Logs sessions are never written to disk, whatever saveSession says.
            if (saveSession && session.SessionType != HttpSessionType.Logs)
            {
                session.SaveSession();
            }

            Logger.Debug("New {0} session {1} has been issued to {2}@{3}",
                sessionType.GetDescription(), sessionName, session.UserName, session.RemoteAddress);

            return session;
        }

        /// <summary>
        /// Create a specialize backup session for the a client.
        /// </summary>
        /// <param name="callContext">call context</param>
        /// <returns>a backup session</returns>
        private static SPHttpBackupSession CreateBackupSession(CallContext callContext)
        {
            if (!callContext.Request.QueryParams.TryGetValue("backupDate", out var date))
            {
                // The 403 makes a missing backup date an access refusal rather than a server
                // error.
                throw new HttpException(403, "Backup session requires backup date parameter");
            }

            var session = new SPHttpBackupSession
            {
                ContextDate = date.ToDateTime()
            };

            return session;
        }

        /// <inheritdoc />
        /// <summary>
        /// Add a session that has been constructed and set with required parameters.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="checkToSave"></param>
        public virtual void AddSession(SPHttpSession session, bool checkToSave = true)
        {
            UserSessions[session.SessionName] = session;
            // OnceOff sessions are never persisted, so they cannot be restored from disk after
            // their one use.
            if (checkToSave && session.SessionType != HttpSessionType.OnceOff)
            {
                // Sessions expiring within a minute are not worth saving, since the file would be
                // stale almost at once.
                if ((session.Expire - DateTime.UtcNow).TotalMinutes > 1)
                {
                    session.SaveSession();
                }
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Delete a session from the session storage,
        /// </summary>
        /// <param name="session"></param>
        public virtual bool DeleteSession(SPHttpSession session)
        {
            // The file is deleted first so the session cannot be restored from disk once it has
            // left memory.
            Storage.DeleteFile(Formatting.CombinePath(BaseSettings.SessionsPath, session.SessionName));
            return CleanSession(session);
        }

        /// <summary>
        /// Clean up a session.
        /// </summary>
        /// <param name="session">session to clean up</param>
        /// <returns>true if the session was removed from the session dictionary.</returns>
        private static bool CleanSession(SPHttpSession session)
        {
            Logger.Debug("Deleting session {0} for {1}@{2}", session.SessionName,
                session.UserName, session.RemoteAddress);

            // The context is cleared as well as disposed, because the session is being discarded
            // for good.
            DisposeSessionContext(session, true);
            session.Authenticated = false;
            if (session is SPHttpSnapshotSession snapshot)
            {
                // Snapshot sessions own a folder on disk that is removed along with the session.
                snapshot.DeleteFolder();
            }

            return UserSessions.TryRemove(session.SessionName, out session);
        }

        /// <inheritdoc />
        public virtual bool DeleteSession(string sessionName)
        {
            return DeleteSessionByName(sessionName);
        }

        /// <inheritdoc />
        /// <summary>
        /// Delete the session.
        /// </summary>
        /// <param name="sessionName">session key (a fixed number of characters)</param>
        private static bool DeleteSessionByName(string sessionName)
        {
            Storage.DeleteFile(Formatting.CombinePath(BaseSettings.SessionsPath, sessionName));

            // Returns false when the session was only on disk; the file is still deleted in that
            // case.
            return UserSessions.TryGetValue(sessionName, out var session) && CleanSession(session);
        }

        /// <summary>
        /// Dispose the context held by a session, if it is disposable.
        /// </summary>
        /// <param name="session">session holding the context</param>
        /// <param name="clearContext">if true the context is removed from the session</param>
        private static void DisposeSessionContext(SPHttpSession session, bool clearContext)
        {
            if (!(session.Context is IDisposable context))
            {
                return;
            }

            // The level check avoids building the log arguments when debug logging is off.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Disposing context from session {0} for {1}@{2}", session.SessionName,
                    session.UserName, session.RemoteAddress);
            }

            if (clearContext)
            {
                // The reference is cleared before Dispose so no other reader picks up a context
                // being disposed.
                session.Context = null;
            }

            context.Dispose();
        }

        /// <summary>
        /// Purges expired sessions and disposes of stale session contexts.
        /// Saved session files in 'SessionsPath' that have expired are deleted.
        /// </summary>
        public virtual void PurgeSessions()
        {
            var now = DateTime.UtcNow;

            var sessionsToRemove = new List<SPHttpSession>();

            foreach (var session in UserSessions.Values)
            {
                // sessions with a DateTime.MinValue expiry never expire, only their context does
                if (session.Expire == DateTime.MinValue)
                {
                    // Idle time is measured from the later of creation and last access.
                    var time = session.Created > session.LastAccessed ? session.Created : session.LastAccessed;
                    if (session.Context != null)
                    {
                        // The extra minute is added to the configured context TTL before the
                        // context is disposed, so the session itself stays.
                        if ((now - time).TotalMinutes > (BaseSettings.SessionContextTtl + 1))
                        {
                            DisposeSessionContext(session, true);
                        }
                    }

                    continue;
                }

                if (session.Expire <= now)
                {
                    // The context stays attached because the session is only removed in the second
                    // loop below.
                    DisposeSessionContext(session, false);

                    // remove is false so OnceOff sessions still get backup or snapshot cleanup,
                    // and removal happens in one place below.
                    CleanupExpiredSession(session, false);

                    // Removal is deferred until enumeration ends to keep this loop read-only over
                    // the dictionary.
                    sessionsToRemove.Add(session);
                }
            }

            /* Remove the sessions and mark them as unauthenticated for further processing in the
             * Destructor or Dispose methods in SPHttpSession. */
            foreach (var session in sessionsToRemove)
            {
                session.Authenticated = false;
                // A session may already have gone through a concurrent delete; then nothing is
                // logged.
                if (UserSessions.TryRemove(session.SessionName, out _))
                {
                    Logger.Debug("Session {0} requested from {1}@{2} has expired", session.SessionName,
                        session.UserName, session.RemoteAddress);
                }
            }

            // Delete saved sessions which have expired entirely.
            Storage.FileSystem.GetEntries(BaseSettings.SessionsPath, Renvinex.Utilities.FileSystem.ReturnDirectories.NoDirectories,
                SearchOption.TopDirectoryOnly).Where(entry => entry.LastWriteTimeUtc < now).ForEach((entry) =>
            {
                Storage.DeleteFile(entry.FullPath);
            });
        }

        /// <summary>
        /// Do additional cleanup of expired sessions.
        /// </summary>
        /// <param name="session">session that has expired</param>
        /// <param name="remove">if true the session will attempt to be removed.
        /// Doing it later can make the code cleaner</param>
        protected virtual void CleanupExpiredSession(SPHttpSession session, bool remove = true)
        {
            // A OnceOff session is removed and returns early, skipping the type-specific cleanup
            // below.
            if (session.SessionType == HttpSessionType.OnceOff && remove)
            {
                UserSessions.TryRemove(session.SessionName, out _);
                Logger.Debug("{0} session {1} requested from {2}@{3} has expired", session.SessionType.GetDescription(),
                    session.SessionName, session.UserName, session.RemoteAddress);

                return;
            }

            Logger.Debug("{0} session timed out for session {1} for user {2}@{3}", session.SessionType.GetDescription(), 
                session.SessionName, session.UserName, session.RemoteAddress);

            switch (session.SessionType)
            {
                case HttpSessionType.Backup:
                    CleanupExpiredBackupSession(session);
                    break;
                case HttpSessionType.UploadSnapshot:
                    (session as SPHttpSnapshotSession)?.DeleteFolder();
                    break;
            }
        }

        private void CleanupExpiredBackupSession(SPHttpSession session)
        {
            var taskParameters = new Dictionary<string, string>
            {
                ["AccountGuid"] = session.UserName,
                ["InitiatedBy"] = nameof(PurgeSessions),
                ["AbortIfPreprocessing"] = "true"
            };

            if (session.ContextDate != null)
            {
                // Without a context date the purge task is queued for the account with no backup
                // date.
                taskParameters["BackupDate"] = session.ContextDate.Value.ToFileName();
            }

            try
            {
                // A conflict means a matching purge task is already queued or running, so it is
                // only logged.
                TaskManager.QueueTask($"{session.UserName}.{StorageServerTasks.BackupPurgePartial}",
                    taskParameters.ToNameValueLines().ToSingleLine<string>(), true);
            }
            catch (TaskConflictException conflictException)
            {
                Logger.Debug(conflictException);
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Save a session key to the session directory; if the session is not expired.
        /// </summary>
        /// <param name="session"></param>
        public void SaveSession(SPHttpSession session)
        {
            // An expired session is not written, since its file timestamp would already be in the
            // past and it would be purged at once.
            if (session.Expire <= DateTime.UtcNow)
            {
                return;
            }

            session.SaveSession();
        }
    }
}
