/*
 * Exception that carries the BasePatchStream whose data was found invalid. Handlers can read it
 * through Stream, which only the constructors set.
 */
namespace Renvinex.Utilities.Exceptions
{
    using System;

    // ReSharper disable once CheckNamespace
    using Renvinex.Utilities.Patching;

    public class InvalidPatchDataException : AppException
    {
        public BasePatchStream Stream { get; private set; }

        /// <summary>
        /// No message is passed to the base constructor here.
        /// </summary>
        public InvalidPatchDataException(BasePatchStream stream)
        {
            this.Stream = stream;
        }

        public InvalidPatchDataException(BasePatchStream stream, string message)
            : base(message)
        {
            this.Stream = stream;
        }

        public InvalidPatchDataException(BasePatchStream stream, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Stream = stream;
        }
    }
}
