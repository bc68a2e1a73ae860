/*
 * Subtype of ApplicationException with the three standard constructors, carrying nothing beyond a
 * message and an inner exception.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Exceptions
{
    public class LegacyFileException : ApplicationException
    {
        public LegacyFileException()
        {
        }

        public LegacyFileException (String message) : base(message)
        {
        }

        public LegacyFileException (String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
