/*
 * Reads the start offset from an HTTP request's Range header, falling back to 0 when the header is
 * absent or empty.
 */
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
using Renvinex.Utilities.Exceptions;
using System;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Implementations of extension methods used for the StorageServerProtocol
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Only the first number of a "bytes=start-end" value is kept, so "bytes=500-999" gives 500
        /// and the end bound is ignored.
        /// </summary>
        internal static long GetRangeHeader(this SPHttpRequest httpRequest)
        {
            var headers = httpRequest.RequestHeaders;
            if (!headers.TryGetValue("range", out var value) || string.IsNullOrEmpty(value))
            {
                return 0;
            }

            if (value.StartsWith("bytes=", StringComparison.Ordinal))
            {
                value = value.Replace("bytes=", "");
                var parts = value.Split('-');
                if (parts.Length > 0)
                {
                    value = parts[0];
                }
            }
            // A value without the "bytes=" prefix is parsed as it stands, and any non-numeric
            // start ends in status 416. For example, "bytes=-500" leaves an empty start.
            if (long.TryParse(value, out var rangeStart))
            {
                return rangeStart;
            }

            throw new HttpException(416, Resources.RangeHeaderError);
        }
    }
}
