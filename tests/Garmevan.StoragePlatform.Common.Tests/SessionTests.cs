/*
 * Creates sessions through SPSessionManager and checks that each one is written to the sessions
 * folder and can be found again by id after the in-memory table is cleared, as after a restart. It
 * also covers the password check when a caller already holds a session. The last test purges a
 * session whose expiry has passed from both memory and disk.
 */
using System;
using System.IO;
using System.Text;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Exceptions;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// Sessions (<see cref="SPSessionManager"/>): created for a caller, saved, loaded again by their
    /// id, and expired.
    /// </summary>
    public class SessionTests : CommonTestContext
    {
        /// <summary>A session manager whose memory can be dropped, as after a server restart.</summary>
        private class RestartableSessionManager : SPSessionManager
        {
            /// <summary>
            /// The base class takes its task manager lazily; here the lazy yields null.
            /// </summary>
            public RestartableSessionManager() : base(new Lazy<ISPTaskManager>(() => null))
            {
            }

            /// <summary>
            /// Clearing UserSessions leaves only the session file for TryGetSession to find.
            /// </summary>
            public void ForgetSessionsInMemory() => UserSessions.Clear();
        }

        private static CallContext Caller()
        {
            // The query "account=a1" of this request is expected back as the session's
            // QueryString, without the question mark.
            byte[] request = Encoding.ASCII.GetBytes("GET /api/sessions?account=a1 HTTP/1.1\r\nHost: localhost\r\n\r\n");
            return new CallContext
            {
                UserName = "alice",
                Password = "Al1ce-pass",
                RemoteAddressWithPort = "127.0.0.1:50000",
                Request = SPHttpRequest.Read(new MemoryStream(request))
            };
        }

        [Fact]
        public void CreatedSessionIsSavedAndLoadedBackByItsId()
        {
            var sessionManager = new RestartableSessionManager();
            SPHttpSession created = sessionManager.CreateSession(HttpSessionType.Fixed, TimeSpan.FromMinutes(30), Caller());
            string sessionId = created.Id.ToString();

            // The session is written under SessionsPath as soon as it is created, in a file named
            // by its SessionName.
            Assert.True(File.Exists(Path.Combine(Settings.SessionsPath, created.SessionName)));

            sessionManager.ForgetSessionsInMemory();
            Assert.True(sessionManager.TryGetSession(sessionId, out SPHttpSession loaded));
            Assert.Equal("alice", loaded.UserName);
            Assert.Equal("Al1ce-pass", loaded.Password);
            Assert.Equal("account=a1", loaded.QueryString);
        }

        [Fact]
        public void SessionLoadedBackIsSavedAgain()
        {
            var sessionManager = new RestartableSessionManager();
            string sessionId = sessionManager.CreateSession(HttpSessionType.Fixed, TimeSpan.FromMinutes(30), Caller()).Id.ToString();
            sessionManager.ForgetSessionsInMemory();
            Assert.True(sessionManager.TryGetSession(sessionId, out SPHttpSession loaded));

            loaded.UserName = "bob";
            // SaveSession writes the changed user name back to disk, which the reload after
            // clearing memory again proves.
            sessionManager.SaveSession(loaded);

            sessionManager.ForgetSessionsInMemory();
            Assert.True(sessionManager.TryGetSession(sessionId, out SPHttpSession saved));
            Assert.Equal("bob", saved.UserName);
        }

        [Fact]
        public void CallerOnASessionWithoutPasswordGetsANewSessionOnlyWhenTheCheckIsSkipped()
        {
            var sessionManager = new RestartableSessionManager();
            CallContext caller = Caller();
            caller.Session = sessionManager.CreateSession(HttpSessionType.OnceOff, TimeSpan.FromMinutes(5), Caller());
            // The caller keeps a session but loses its password, which the next CreateSession
            // refuses with 401.
            caller.Password = string.Empty;

            var refused = Assert.Throws<HttpException>(() => sessionManager.CreateSession(HttpSessionType.Session, TimeSpan.FromMinutes(30), caller));
            Assert.Equal(401, refused.GetHttpCode());

            // With checkForPassword false, the same caller gets a new session that carries the
            // user name from its context.
            SPHttpSession created = sessionManager.CreateSession(HttpSessionType.Session, TimeSpan.FromMinutes(30), caller, checkForPassword: false);
            Assert.Equal("alice", created.UserName);
        }

        [Fact]
        public void ExpiredSessionIsPurgedFromMemoryAndDisk()
        {
            var sessionManager = new RestartableSessionManager();
            SPHttpSession created = sessionManager.CreateSession(HttpSessionType.Rolling, TimeSpan.FromMinutes(30), Caller());
            string file = Path.Combine(Settings.SessionsPath, created.SessionName);

            created.Expire = DateTime.UtcNow.AddSeconds(-1);
            // The expiry is put one second into the past, both on the session and on its file's
            // last-write time, before purging.
            File.SetLastWriteTimeUtc(file, created.Expire);
            sessionManager.PurgeSessions();

            Assert.False(File.Exists(file));
            // After the purge the id resolves neither from memory nor from the deleted file.
            Assert.False(sessionManager.TryGetSession(created.Id.ToString(), out _));
        }
    }
}
