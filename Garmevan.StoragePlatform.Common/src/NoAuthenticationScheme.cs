/*
 * Acts as an ASP.NET Core authentication handler that authenticates nothing. InitializeAsync
 * stores the request's HttpContext. Authenticate and challenge throw NotSupportedException. Forbid
 * only sets status 403 on the stored context, so InitializeAsync must run before ForbidAsync.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.Common
{
    public class NoAuthenticationScheme : IAuthenticationHandler
    {
        /// <summary>
        /// Set only by InitializeAsync; it stays null until then.
        /// </summary>
        private HttpContext _context;

        public Task InitializeAsync(AuthenticationScheme scheme, HttpContext context)
        {
            _context = context;
            return Task.CompletedTask;
        }

        public Task<AuthenticateResult> AuthenticateAsync()
        {
            throw new NotSupportedException("Authentication is currently handled prior to entering the AspNetCore request pipeline.");
        }

        public Task ChallengeAsync(AuthenticationProperties properties)
        {
            throw new NotSupportedException("Authentication is currently handled prior to entering the AspNetCore request pipeline.");
        }

        public Task ForbidAsync(AuthenticationProperties properties)
        {
            _context.Response.StatusCode = 403;
            return Task.CompletedTask;
        }
    }
}
