/*
 * Adds a tenant and its owning user to the database. It then opens token sessions in an
 * SPSessionManager, with the tenant and user ids as session properties. ASTokenAuthentication
 * receives a Bearer header holding a session id. For a live session, the test checks that the call
 * context is filled with that user. An unknown id must return false, and a session created with a
 * negative lifetime must throw ImsSessionExpiredException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Garmevan.StoragePlatform.AccountServer.Authenticators;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.OpenIdConnect;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// A tenant user calls with "Authorization: Bearer" and the id of the token session that names it: the call
    /// context gets that console user; an unknown token is refused and an expired token session asks for a new sign-in.
    /// </summary>
    public class ASTokenAuthenticationTests : DatabaseTestBase
    {
        /// <summary>
        /// Only the Authorization header is set; the response writes to Stream.Null, so anything
        /// the authenticator writes is discarded.
        /// </summary>
        private static CallContext Call(string token)
        {
            var request = new SPHttpRequest();
            request.RequestHeaders["Authorization"] = "Bearer " + token;
            return new CallContext { Request = request, Response = new SPHttpResponse(Stream.Null) };
        }

        [Fact]
        public void ABearerTokenNamesTheTenantUserOfItsSession()
        {
            // The program loads its settings (ASGlobals, which sets Globals.BaseSettings) before any session is used.
            Assert.NotNull(ASGlobals.Settings);
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                // The random eight-hex suffix keeps tenant names distinct when runs share one
                // database.
                var tenant = db.Tenants.Add(new Tenants { Name = "token-" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                db.SaveChanges();
                var user = db.AccessUser.Add(new AccessUsers { Name = "tenant user " + Guid.NewGuid().ToString("N"), TenantId = tenant.Id, TenantOwner = true, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                // The task manager is given as a Lazy that yields null.
                var sessions = new SPSessionManager(new Lazy<ISPTaskManager>(() => null));
                // The ids go in as invariant-culture strings under the keys
                // TenantUserSessionHelper defines.
                var properties = new Dictionary<string, string>
                {
                    [TenantUserSessionHelper.TenantIdKey] = tenant.Id.ToString(CultureInfo.InvariantCulture),
                    [TenantUserSessionHelper.UserIdKey] = user.Id.ToString(CultureInfo.InvariantCulture),
                };
                var creator = new CallContext { Request = new SPHttpRequest() };
                var tokenSession = sessions.CreateSession(HttpSessionType.Http, TimeSpan.FromMinutes(5), creator, properties, false);
                var authenticator = new ASTokenAuthentication(db, sessions);

                // The token is the session's Guid in its default string form.
                var callContext = Call(tokenSession.Id.ToString());
                Assert.True(authenticator.Authenticate(callContext));
                Assert.Equal(user.Name, callContext.UserName);
                Assert.Equal(user.Id, callContext.UserId);
                Assert.True(callContext.TenantOwner);

                // A fresh Guid names no session, which gives false rather than an exception.
                Assert.False(authenticator.Authenticate(Call(Guid.NewGuid().ToString())));

                // A lifetime of minus one minute makes the session already past its end when it is
                // authenticated.
                var expired = sessions.CreateSession(HttpSessionType.Http, TimeSpan.FromMinutes(-1), creator, properties, false);
                Assert.Throws<ImsSessionExpiredException>(() => authenticator.Authenticate(Call(expired.Id.ToString())));
            }
        }
    }
}
