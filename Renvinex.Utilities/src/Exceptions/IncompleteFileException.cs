namespace Renvinex.Utilities.Exceptions
{
    using System;

    // ReSharper disable once CheckNamespace
    using Renvinex.Utilities.Properties;
    using Renvinex.Utilities.Strings;

    /// <summary>
    /// Carries the path and both sizes so callers can report how much of the file was there. The
    /// properties are settable and may later differ from the message text.
    /// </summary>
    public class IncompleteFileException : AppException
    {
        public IncompleteFileException(string message, string path, long sizeExpected, long sizeActual)
            : base(message)
        {
            this.Path = path;
            this.SizeExpected = sizeExpected;
            this.SizeActual = sizeActual;
        }

        public IncompleteFileException(string message, Exception innerException, string path, long sizeExpected, long sizeActual)
           : base(message, innerException)
        {
            this.Path = path;
            this.SizeExpected = sizeExpected;
            this.SizeActual = sizeActual;
        }

        /// <summary>
        /// Arguments go in the order actual size, expected size, path, matching the resource's
        /// placeholder order.
        /// </summary>
        /// <summary>The file at path ended before its expected size, which is not known.</summary>
        public IncompleteFileException(string path)
            : this(path, -1, -1)
        {
        }

        public IncompleteFileException(string path, long sizeExpected, long sizeActual)
           : base(string.Format(Resources.File_is_incomplete_only_x_of_the_expected_y_bytes_are_available_Path_z, sizeActual, sizeExpected, path))
        {
            this.Path = path;
            this.SizeExpected = sizeExpected;
            this.SizeActual = sizeActual;
        }

        public string Path { get; set; }

        public long SizeExpected { get; set; }

        public long SizeActual { get; set; }
    }
}
