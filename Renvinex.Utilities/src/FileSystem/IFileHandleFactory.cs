/*
 * Opens a native SafeFileHandle for a path with the given mode, access, share and options, plus a
 * flag for whether buffering is allowed.
 */
using System.IO;

namespace Renvinex.Utilities.FileSystem
{
    /// <summary>
    /// Opens native file handles.
    /// </summary>
    public interface IFileHandleFactory
    {
        Microsoft.Win32.SafeHandles.SafeFileHandle GetFileHandle(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            FileOptions fileOptions,
            bool allowBuffering);
    }
}
