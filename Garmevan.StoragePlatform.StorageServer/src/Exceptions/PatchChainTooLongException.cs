/*
 * Subtype of ApplicationException with only the standard message and inner-exception constructors,
 * so catching it by type tells this failure apart.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Exceptions
{
    public class PatchChainTooLongException : ApplicationException
    {
        public PatchChainTooLongException()
        {
        }

        public PatchChainTooLongException(String message) : base(message)
        {
        }

        public PatchChainTooLongException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
