/*
 * Startup failure exception that keeps the StartupError value alongside the message.
 */
using System;
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
    public class StartupException : ApplicationException
    {
        /// <summary>
        /// When no message is given, the message comes from the enum value's description through
        /// the GetDescription extension.
        /// </summary>
        public StartupException(StartupError error) : this(error, error.GetDescription()) { }

        public StartupException(StartupError error, string message) : base(message)
        {
            Error = error;
        }

        public StartupError Error { get; private set; }
    }
}
