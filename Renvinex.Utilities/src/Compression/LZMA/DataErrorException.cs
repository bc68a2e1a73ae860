using System;

namespace Renvinex.Utilities.Compression.LZMA
{
    /// <summary>LZMA data that cannot be decoded (bad properties, a match outside the data decoded so far).</summary>
    public class DataErrorException : ApplicationException
    {
        public DataErrorException(string message)
            : base(message)
        {
        }
    }
}
