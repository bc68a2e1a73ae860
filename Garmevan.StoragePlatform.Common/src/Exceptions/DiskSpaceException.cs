/*
 * Exception for a disk space problem, optionally carrying a dictionary of log context with the
 * message and inner exception.
 */
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
	public class DiskSpaceException : ApplicationException
	{
		private readonly Dictionary<string, object> logContext;

		public DiskSpaceException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}

		public DiskSpaceException(string message, Dictionary<string, object> logContext, Exception innerException = null)
			: base(message, innerException)
		{
			this.logContext = logContext;
		}

		/// <summary>
		/// Null unless built with the second constructor, which keeps the caller's dictionary
		/// itself.
		/// </summary>
		public Dictionary<string, object> LogContext => logContext;
	}
}
