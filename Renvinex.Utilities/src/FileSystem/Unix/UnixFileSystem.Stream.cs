using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.FileSystem.Unix
{
    public sealed partial class UnixFileSystem
    {
        public override FileStream OpenFileWithId(string path, long uniqueId, FileAccess access, FileShare share, bool disableCache, int bufferSize)
        {
            return OpenFile(path, FileMode.Open, access, share, FileOptions.None, disableCache, bufferSize);
        }

        /// <summary>
        /// Opens a file stream with a specified file mode, file access, file share, and options.
        /// </summary>
        /// <param name="path">The file to open.</param>
        /// <param name="mode">File create and open mode.</param>
        /// <param name="access">Access level, must be a subset or equals to file access domain.</param>
        /// <param name="share">How the file will be shared.</param>
        /// <param name="options">Advanced file options.</param>
        /// <param name="disableCache">Requests stream to disable cache after it's opened.</param>
        /// <param name="bufferSize">Buffer size for file write and read.</param>
        /// <returns>An opened file stream. Lock and access are carried out as requested.</returns>
        /// <remarks>
        /// <para>Lock is carried by file stream, which will be released when the instance is closed. Proper close of file
        /// stream is important lest the handle and lock will leak.</para> <para>File mode will determine how the file
        /// is overwritten or created, however access may reduce or constrain the effect of mode. Write access requests
        /// new file for every write, other modes will open file with write access and use supplied mode.</para> <para>When
        /// opening file stream is failed (IOException is thrown), retry may be carried out to ease dealing with
        /// temporary file lock conflict.</para> <para>File share parameter should be a subset of the access otherwise
        /// methods like EndOfStream, DataReadable, DataWritable are invocable on stream opened with minimal permission
        /// even when there's no actual destruction to the underlying file.</para>
        /// </remarks>
        /// <exception cref="ObjectDisposedException">File stream has been disposed.</exception>
        public override FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options, bool disableCache, int bufferSize)
        {
            // Masking drops any bits outside Read and Write before they reach the stream
            // constructor.
            access = access & FileAccess.ReadWrite;

            try
            {
                return SharedFileStream.Open(path, mode, access, share, bufferSize, options);
            }
            catch (DirectoryNotFoundException)
            {
                // Only modes that may create the file retry after making the parent folders; Open
                // and Truncate need an existing file, so the error is rethrown.
                if (mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate)
                {
                    string parentDir = path.GetParentDir();
                    // CreateDirectory makes every missing ancestor, not just the direct parent.
                    CreateDirectory(parentDir);

                    // A second DirectoryNotFoundException here goes to the caller without another
                    // retry.
                    return SharedFileStream.Open(path, mode, access, share, bufferSize, options);
                }

                throw;
            }
        }

        public override SafeFileHandle GetFileHandle(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, FileOptions fileOptions, bool allowBuffering)
        {
            // The stream is not disposed, so it must stay open for the handle it returned to be
            // usable.
            FileStream stream = OpenFile(path, fileMode, fileAccess, fileShare, fileOptions, !allowBuffering, 65536);
            return stream.GetHandleSafely();
        }
    }
}
