/*
 * Exception for a locked account that can carry a dictionary of log context alongside its message
 * and optional inner exception.
 */
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class AccountLockedException : ApplicationException
    {
        private readonly Dictionary<string, object> logContext;
        public AccountLockedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        public AccountLockedException(string message, Dictionary<string,object> logContext, Exception innerException = null) : base(message, innerException)
        {
            this.logContext = logContext;
        }

        /// <summary>
        /// Null when the message-only constructor was used; otherwise the caller's own dictionary,
        /// not a copy.
        /// </summary>
        public Dictionary<string,object> LogContext { get { return logContext; } }
    }
}
