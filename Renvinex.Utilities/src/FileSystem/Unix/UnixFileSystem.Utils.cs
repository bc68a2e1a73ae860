using System.IO;
using Microsoft.Win32.SafeHandles;
using Mono.Unix;
using Mono.Unix.Native;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.FileSystem.Unix
{
    public sealed partial class UnixFileSystem
    {
        /// <inheritdoc cref="CommonFileSystem.GetLongPath"/>
        public override string GetLongPath(string path)
        {
            // There is no long path restrictions in StreamProtect.
            return path;
        }

        /// <summary>
        /// Retrieves the minimum I/O size for file, device or volume, represented by handle.
        /// </summary>
        /// <param name="handle">File, device or volume handle.</param>
        /// <param name="path">File, device or volume path.</param>
        /// <returns>Usually a power of two or the page size value. You should use this size for almost all I/O operations.</returns>
        public override int GetDeviceIoBlockSize(SafeFileHandle handle, string path)
        {
            if (!TryGetStat(handle, out Stat stat))
            {
                // 4096 is the fallback when fstat fails.
                return 4096;
            }

            // st_blksize is the preferred I/O size the file system reports for this file.
            return (int)stat.st_blksize;
        }
    }
}
