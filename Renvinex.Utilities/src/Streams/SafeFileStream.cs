using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// The file stream that the file systems hand out, opened by path or over a handle they opened.
    /// </summary>
    public class SafeFileStream : FileStream
    {
        public SafeFileStream(SafeFileHandle handle, FileAccess access, int bufferSize)
            : base(handle, access, bufferSize)
        {
        }

        public SafeFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize = 4096, FileOptions options = FileOptions.None)
            : base(path, mode, access, share, bufferSize, options)
        {
        }
    }
}
