/*
 * IOException with a fixed message about failed chunk copying, optionally wrapping the causing
 * exception; the message-taking constructor is private, so every instance carries that text.
 */
using System;

namespace Renvinex.Utilities.Compression
{
    public class ErrorChunkException : System.IO.IOException
    {
        public ErrorChunkException() : this("Error while copying data chunks",null) {}
        public ErrorChunkException(Exception innerException) : base("Error while copying data chunks",innerException) {}
        
        private ErrorChunkException(string message, Exception innerException) : base(message,innerException) {}
    }
}
