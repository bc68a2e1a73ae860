/*
 * Exception with no message or data that signals a failed IMS token refresh.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class ImsTokenRefreshFailedException : Exception
    {
        public ImsTokenRefreshFailedException() { }
    }
}
