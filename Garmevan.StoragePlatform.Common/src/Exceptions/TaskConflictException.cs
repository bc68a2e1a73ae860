/*
 * Exception for a task conflict, carrying only a message and optional inner exception.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Exceptions
{
	public class TaskConflictException : ApplicationException
	{
		public TaskConflictException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}
	}
}
