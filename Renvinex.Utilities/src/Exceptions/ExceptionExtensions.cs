using System;

namespace Renvinex.Utilities.Exceptions
{
    public static class ExceptionExtensions
    {
        public const string OriginalStackTraceKey = "OriginalStackTrace";

        /// <summary>
        /// Keeps the stack trace of an exception that is thrown again (a new throw replaces it): the
        /// first trace is kept in <see cref="Exception.Data"/> under <see cref="OriginalStackTraceKey"/>.
        /// </summary>
        public static T PreserveStackTrace<T>(this T exception) where T : Exception
        {
            if (exception != null && exception.StackTrace != null && !exception.Data.Contains(OriginalStackTraceKey))
            {
                exception.Data[OriginalStackTraceKey] = exception.StackTrace;
            }
            return exception;
        }
    }
}
