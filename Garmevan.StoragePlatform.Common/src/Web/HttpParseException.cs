using System;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// Thrown when a request or response line of the HTTP protocol cannot be read.
    /// </summary>
    public class HttpParseException : Exception
    {
        public HttpParseException(string message) : base(message)
        {
        }
    }
}
