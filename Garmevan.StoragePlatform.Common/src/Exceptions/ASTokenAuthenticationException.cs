/*
 * Exception raised with a message when token authentication fails.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class ASTokenAuthenticationException : Exception
    {
        public ASTokenAuthenticationException(string message) : base(message)
        {
        }
    }
}
