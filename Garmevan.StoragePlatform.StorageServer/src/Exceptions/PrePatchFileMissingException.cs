/*
 * Subtype of ApplicationException that can also carry a Thumbprint. Only the constructor taking a
 * message and a thumbprint sets it; after the other constructors it stays unset unless the
 * property is assigned later.
 */
using System;
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.Exceptions
{
    public class PrePatchFileMissingException : ApplicationException
    {
        public Thumbprint Thumbprint { get; set; }

        public PrePatchFileMissingException()
        {
        }

        public PrePatchFileMissingException(String message) : base(message)
        {
        }

        public PrePatchFileMissingException(String message, Exception innerException) : base(message, innerException)
        {
        }

        public PrePatchFileMissingException(String message, Thumbprint thumbprint) : base(message)
        {
            this.Thumbprint = thumbprint;
        }
    }
}
