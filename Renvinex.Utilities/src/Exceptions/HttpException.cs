/*
 * Defines an exception that may carry an HTTP status code and works out a code on demand.
 * Constructors that take httpCode store it, and the others leave it at 0. GetHttpCode hands the
 * work to a private static resolver, which starts at this instance and follows the InnerException
 * links until one exception yields a code.
 */
namespace Renvinex.Utilities.Exceptions
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public class HttpException : ExternalException
    {
        /// <summary>
        /// Zero means no code was given, so GetHttpCode keeps searching the inner exceptions.
        /// </summary>
        private readonly int httpCode;

        public HttpException()
            : base()
        {
        }

        public HttpException(string message)
            : base(message)
        {
        }

        public HttpException(string message, int hr)
            : base(message)
        {
            // The hr value only sets HResult, and httpCode stays 0, so with no inner exception
            // GetHttpCode returns 500.
            this.HResult = hr;
        }

        public HttpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public HttpException(int httpCode, string message, Exception innerException)
            : base(message, innerException)
        {
            this.httpCode = httpCode;
        }

        public HttpException(int httpCode)
            : base()
        {
            this.httpCode = httpCode;
        }

        public HttpException(int httpCode, string message)
            : base(message)
        {
            this.httpCode = httpCode;
        }

        public HttpException(int httpCode, string message, int hr)
            : base(message)
        {
            this.HResult = hr;
            this.httpCode = httpCode;
        }

        public int GetHttpCode()
        {
            // Starting at this instance means its own positive code beats any code further down
            // the inner chain. Example: an instance with code 0 wrapping an
            // UnauthorizedAccessException gives 401.
            return HttpException.GetHttpCodeForException(this);
        }

        /// <summary>
        /// Walks the exception and its inner chain. The first HttpException with a positive code
        /// wins. UnauthorizedAccessException maps to 401 and PathTooLongException to 414. An
        /// HttpException with code 0 is skipped, and 500 is returned when nothing matches.
        /// </summary>
        private static int GetHttpCodeForException(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                HttpException httpException;
                Exception ex = e;
                httpException = ex as HttpException;
                if (httpException == null)
                {
                    if (ex is UnauthorizedAccessException)
                    {
                        return 401;
                    }
                    if (ex is PathTooLongException)
                    {
                        return 414;
                    }
                    else
                    {
                        // Exceptions of any other type neither match nor stop the walk, so the
                        // loop moves on to their inner exception.
                        continue;
                    }
                }
                int httpCode = httpException.httpCode;
                // Negative codes are skipped just like zero, so HttpException(-1) on its own
                // resolves to 500.
                if (httpCode > 0)
                {
                    return httpCode;
                }
            }
            return 500;
        }
    }
}
