/*
 * Subtype of ApplicationException with only the standard message and inner-exception constructors,
 * so catching it by type tells this failure apart.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Exceptions
{
    public class PatchChainLoopException : ApplicationException
    {
        public PatchChainLoopException() 
        { 
        }

        public PatchChainLoopException(String message) : base(message)
        {
        }

        public PatchChainLoopException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
