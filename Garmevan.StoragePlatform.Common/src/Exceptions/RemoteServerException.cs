using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    /// <summary>
    /// An exception that contains information about the response returned from a remote server.
    /// </summary>
    public class RemoteServerException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of <see cref="RemoteServerException"/>
        /// </summary>
        public RemoteServerException(int statusCode, string message, string exceptionType, string debugInfo, object context, Exception innerException = null)
            : base(message, innerException)
        {
            // None of the arguments is checked, so any may be null. The private setters keep these
            // values fixed after construction.
            StatusCode = statusCode;
            ExceptionType = exceptionType;
            DebugInfo = debugInfo;
            Context = context;
        }

        public int StatusCode { get; private set; }
        public string ExceptionType { get; private set; }
        public string DebugInfo { get; private set; }
        public object Context { get; private set; }
    }
}
