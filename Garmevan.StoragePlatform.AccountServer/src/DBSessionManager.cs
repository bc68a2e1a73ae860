using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Sessions kept in the account server's database (table HttpSession) instead of the sessions folder, so that the
    /// account servers that share the database (ScaleOutAS) know each other's sessions. In memory it works as
    /// SPSessionManager.
    /// </summary>
    public class DBSessionManager : SPSessionManager
    {
        /// <summary>Creates the manager; sessions that are saved go to the database from now on.</summary>
        public DBSessionManager(Lazy<ISPTaskManager> taskManager)
            : base(taskManager)
        {
            SPHttpSession.OnSaveSession = Save;
        }

        /// <summary>The session of that name from the database when it has not expired; null otherwise.</summary>
        public override SPHttpSession GetSavedSession(string sessionName, string sessionId)
        {
            string data;
            DateTime expire;
            using (var db = new StoragePlatformEntities())
            {
                var row = db.Database.SqlQuery<SessionRow>("SELECT Data, Expire FROM HttpSession WHERE SessionName = @p0", sessionName).FirstOrDefault();
                if (row == null || DateTime.SpecifyKind(row.Expire, DateTimeKind.Utc) <= DateTime.UtcNow)
                {
                    return null;
                }

                data = row.Data;
                expire = DateTime.SpecifyKind(row.Expire, DateTimeKind.Utc);
            }

            SPHttpSession session;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                session = (SPHttpSession)new DataContractSerializer(typeof(SPHttpSession)).ReadObject(stream);
            }

            // As for a session file: the id comes from the caller and unlocks the stored password and tokens.
            session.Id = new Guid(sessionId);
            session.Expire = expire;
            if (!session.PasswordEnc.IsNullOrEmpty())
            {
                session.Password = session.PasswordEnc.DecryptWithAesGCM(sessionId);
            }

            if (!session.ImsTokensJsonEnc.IsNullOrEmpty())
            {
                session.ImsTokensJson = session.ImsTokensJsonEnc.DecryptWithAesGCM(sessionId);
            }

            UserSessions[sessionName] = session;
            return session;
        }

        /// <summary>Extends the session and its expiry in the database.</summary>
        public override void TouchSession(SPHttpSession session, bool checkIfTouchIsNeeded = true)
        {
            var expire = session.Expire;
            base.TouchSession(session, checkIfTouchIsNeeded);
            if (session.Expire != expire)
            {
                Execute("UPDATE HttpSession SET Expire = @p0 WHERE SessionName = @p1", session.Expire, session.SessionName);
            }
        }

        /// <summary>Removes the session from memory and the database.</summary>
        public override bool DeleteSession(SPHttpSession session)
        {
            Execute("DELETE FROM HttpSession WHERE SessionName = @p0", session.SessionName);
            return base.DeleteSession(session);
        }

        /// <summary>Removes the session from memory and the database.</summary>
        public override bool DeleteSession(string sessionName)
        {
            Execute("DELETE FROM HttpSession WHERE SessionName = @p0", sessionName);
            return base.DeleteSession(sessionName);
        }

        /// <summary>Purges expired sessions from memory and the database.</summary>
        public override void PurgeSessions()
        {
            base.PurgeSessions();
            Execute("DELETE FROM HttpSession WHERE Expire <= @p0", DateTime.UtcNow);
        }

        /// <summary>Writes the session to the database (it replaces the session file).</summary>
        private static void Save(SPHttpSession session)
        {
            string data;
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(SPHttpSession)).WriteObject(stream, session);
                data = Encoding.UTF8.GetString(stream.ToArray());
            }

            using (var db = new StoragePlatformEntities())
            {
                if (db.Database.ExecuteSqlCommand("UPDATE HttpSession SET Data = @p0, Expire = @p1 WHERE SessionName = @p2", data, session.Expire, session.SessionName) == 0)
                {
                    db.Database.ExecuteSqlCommand("INSERT INTO HttpSession (SessionName, Data, Expire) VALUES (@p0, @p1, @p2)", session.SessionName, data, session.Expire);
                }
            }
        }

        private static void Execute(string sql, params object[] parameters)
        {
            using (var db = new StoragePlatformEntities())
            {
                db.Database.ExecuteSqlCommand(sql, parameters);
            }
        }

        /// <summary>A row of the HttpSession table.</summary>
        private sealed class SessionRow
        {
            public string Data { get; set; }

            public DateTime Expire { get; set; }
        }
    }
}
