/*
 * Exception with no message or data that signals an expired IMS session.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class ImsSessionExpiredException : Exception
    {
        public ImsSessionExpiredException() { }
    }
}
