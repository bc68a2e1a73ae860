using System;

namespace Renvinex.Utilities.Exceptions
{
    /// <summary>A file that was taken for a patch holds no patch of a known format.</summary>
    public class InvalidPatchFileException : AppException
    {
        public InvalidPatchFileException(string message)
            : base(message)
        {
        }
    }
}
