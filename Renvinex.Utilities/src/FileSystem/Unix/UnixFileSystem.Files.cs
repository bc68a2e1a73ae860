using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Mono.Unix.Native;

namespace Renvinex.Utilities.FileSystem.Unix
{
    public sealed partial class UnixFileSystem
    {
        /// <summary>
        /// Try to retrieves information for the specified path.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <param name="stat">Information about the path.</param>
        /// <returns><see langword="true" /> if information about the path was found, otherwise <see langword="false" />.</returns>
        private static bool TryGetStat(string path, out Stat stat)
        {
            // stat follows symbolic links, so the result describes the target; a dangling link
            // reports as not found.
            return Syscall.stat(path, out stat) == 0;
        }

        /// <summary>
        /// Try to retrieves information for the specified file descriptor.
        /// </summary>
        /// <param name="fileDescriptor">File descriptor.</param>
        /// <param name="stat">Information about the file descriptor.</param>
        /// <returns><see langword="true" /> if information about the file descriptor was found, otherwise <see langword="false" />.</returns>
        private static bool TryGetStat(SafeFileHandle fileDescriptor, out Stat stat)
        {
            if (fileDescriptor.IsInvalid)
            {
                // Checked before DangerousGetHandle so fstat is never called on an invalid
                // descriptor value.
                throw new ArgumentException("File descriptor is invalid", nameof(fileDescriptor));
            }

            return Syscall.fstat(fileDescriptor.DangerousGetHandle().ToInt32(), out stat) == 0;
        }

        /// <summary>
        /// Determines if the specified file mode matches the specified file type.
        /// </summary>
        /// <param name="mode">File mode.</param>
        /// <param name="type">File type.</param>
        /// <returns><see langword="true" /> if the specified file mode matches the specified file type, otherwise <see langword="false" />.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsFileType(FilePermissions mode, FilePermissions type)
        {
            // S_IFMT masks out the permission bits so only the file type field is compared.
            return (mode & FilePermissions.S_IFMT) == type;
        }

        /// <summary>
        /// Ensures that there were no issues performing a syscall.
        /// </summary>
        /// <param name="result">The syscall result.</param>
        private static void CheckSyscall(int result)
        {
            if (result != 0)
            {
                // With no arguments, Win32Exception takes the last error recorded for the failed
                // native call, so it must be thrown straight after the syscall.
                throw new Win32Exception();
            }
        }
    }
}
