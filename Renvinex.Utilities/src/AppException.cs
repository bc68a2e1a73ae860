using System;

namespace Renvinex.Utilities
{
    /// <summary>
    /// Base class of the application's own errors.
    /// </summary>
    public class AppException : Exception
    {
        public AppException()
        {
        }

        public AppException(string message)
            : base(message)
        {
        }

        public AppException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
