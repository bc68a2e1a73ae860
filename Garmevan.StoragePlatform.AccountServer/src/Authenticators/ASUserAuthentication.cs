using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Exceptions;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates console users: the account server's admin user (its admin password), and the users of the
    /// AccessUser table by the Base64 MD5 hash of their password. The user's flags make up the call context's roles: an
    /// administrator of a collection (AdminBackupGroupId) is a group administrator. Users of a tenant whose sign-in
    /// goes through an identity management system cannot log in with a password.
    /// </summary>
    public class ASUserAuthentication : SPUserAuthentication
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;

        /// <summary>Creates the authenticator over the database.</summary>
        public ASUserAuthentication(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <inheritdoc />
        protected override bool TryAuthentication(CallContext callContext, string userName, string password, ref string errorMsg)
        {
            if (userName.SameText("admin"))
            {
                if (!base.TryAuthentication(callContext, userName, password, ref errorMsg))
                {
                    return false;
                }

                // The built-in admin has no AccessUser row: 0 is no row's id, and the console's calls need a UserId.
                callContext.UserId = 0;
                return true;
            }

            var user = db.AccessUser.FirstOrDefault(u => u.Name == userName && !u.Deleted);
            if (user == null || user.Disabled)
            {
                return false;
            }

            if (user.TenantId.HasValue)
            {
                var tenant = db.Tenants.FirstOrDefault(t => t.Id == user.TenantId.Value);
                if (tenant != null && tenant.ImsEnabled)
                {
                    throw new ClassicLoginWithTenantUserException(tenant.BaseUrl == null ? null : new Uri(tenant.BaseUrl), user.EmailAddress, true);
                }
            }

            var hash = Encoding.ASCII.GetBytes(password.ToMD5Hash().ToBase64());
            if (string.IsNullOrEmpty(user.PasswordHash) || !CryptographicOperations.FixedTimeEquals(hash, Encoding.ASCII.GetBytes(user.PasswordHash)))
            {
                return false;
            }

            SetUser(callContext, user);
            logger.Debug("Console user {0} authenticated from {1}", userName, callContext.RemoteAddress);
            return true;
        }

        /// <summary>Sets the call context's user and roles from the console user's flags.</summary>
        internal static void SetUser(CallContext callContext, AccessUsers user)
        {
            callContext.UserId = user.Id;
            callContext.Admin = user.Admin;
            callContext.ReadOnly = user.ReadOnly;
            callContext.StorageAdmin = user.StorageAdmin;
            callContext.AdminBackupGroup = user.AdminBackupGroupId;
            callContext.GroupAdmin = user.Admin && user.AdminBackupGroupId.HasValue;
            callContext.RoleId = user.AccessRoleId;
            callContext.TenantId = user.TenantId;
            callContext.TenantOwner = user.TenantOwner;
            callContext.ResellerId = user.ResellerId;
        }
    }
}
