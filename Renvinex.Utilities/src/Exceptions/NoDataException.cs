namespace Renvinex.Utilities.Exceptions
{
    /// <summary>
    /// This exception is used internally to indicate to upper layers that there is not data available for import.
    /// </summary>
    public class NoDataException : AppException
    {
        /// <summary>
        /// Carries no message; the exception type alone is the signal.
        /// </summary>
        public NoDataException()
            : base()
        {
        }
    }
}
