/*
 * Exception carrying the tenant base URL, the user's email address and an IMS flag. It calls the
 * parameterless base constructor, so Message is the framework default.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class ClassicLoginWithTenantUserException : Exception
    {
        public Uri TenantBaseUrl { get; }

        public string UserEmailAddress { get; }

        public bool ImsEnabled { get; }

        public ClassicLoginWithTenantUserException(Uri tenantBaseUrl, string userEmailAddress, bool imsEnabled)
        {
            TenantBaseUrl = tenantBaseUrl;
            UserEmailAddress = userEmailAddress;
            ImsEnabled = imsEnabled;
        }
    }
}
