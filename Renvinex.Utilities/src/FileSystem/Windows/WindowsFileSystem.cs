/*
 * Implements the Windows side of the file-system abstraction by calling Win32 and NT functions
 * directly through NativeMethods. It covers enumeration, existence checks, hard links, opening
 * files by path or by file ID, moves, deletes, NTFS named streams, volume lookups and reparse
 * points. Most path-based calls pass through GetValidPath, which leaves short paths alone and
 * turns longer ones into the "\\?\" form via NormalisePath and GetLongPath. Win32 error codes read
 * after a failed call are mapped to .NET exceptions, often with one retry after creating a missing
 * parent directory or clearing attributes. Two static caches keyed by volume root without its
 * trailing separator, BlockSizes and RootHandles, are shared by all instances and threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.FileSystem.Windows
{
    /// <summary>
    /// A wrapper on top of GetFileAttributesW, CreateFile[2], DeleteFile[2] and family.
    /// </summary>
    public sealed class WindowsFileSystem : CommonFileSystem
    {
        /// <summary>
        /// Last positive maximum passed to SetSystemFileCacheSize; a later call with the same
        /// maximum returns early without touching the system setting.
        /// </summary>
        private static long _currentSystemFileCacheSize;

        /// <summary>
        /// Stream type suffix used by GetFullStreamName to build full stream names of the form
        /// ":name:$DATA".
        /// </summary>
        private const string AlternateDataStreamSuffix = "$DATA";

        /// <summary>
        /// Attribute bit tested on WIN32_FIND_DATA.dwFileAttributes to tell directories from files
        /// in the enumeration and existence checks.
        /// </summary>
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

        /// <summary>
        /// Win32 access rights passed to CreateFile; GetFileHandle combines them according to the
        /// FileAccess value, and DELETE is the right that lets a handle be used for renaming or
        /// deleting.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint DELETE = 0x00010000;
        /// <summary>
        /// Makes CreateFile open a reparse point itself rather than whatever it points to; used by
        /// the reparse point methods at the end of the class.
        /// </summary>
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

        /// <summary>
        /// A FileAccess value outside the enum's defined members, carrying the DELETE bit so
        /// callers can ask GetFileHandle for delete access next to Read or Write; OpenFile masks it
        /// off with FileAccess.ReadWrite before the value reaches a stream.
        /// </summary>
        private const FileAccess FileAccessDelete = (FileAccess)0x00010000;
        /// <summary>
        /// Extra FileOptions bit that GetFileHandle ORs into the CreateFile flags when buffering is
        /// not allowed.
        /// </summary>
        private const FileOptions FileOptionsNoBuffering = (FileOptions)0x20000000;

        /// <summary>
        /// Fallback block sizes keyed by volume root without trailing separator, e.g. "C:";
        /// GetDeviceIoBlockSize stores every answer here, including the 4096 default after a failed
        /// volume query, so later calls for the same root skip the query.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> BlockSizes = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Volume handles used as the root for NtCreateFileByID, keyed like BlockSizes; an entry
        /// found invalid is replaced by a freshly opened handle, otherwise the stored handle is
        /// reused for every later open by ID on that volume.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SafeFileHandle> RootHandles = new ConcurrentDictionary<string, SafeFileHandle>();

        /// <summary>
        /// Requests SeManageVolumePrivilege for the whole process when an instance is built; a
        /// failure is only logged as a warning, so construction still succeeds.
        /// </summary>
        public WindowsFileSystem()
        {
            try
            {
                NativeMethods.GrantPrivilegeToCurrentProcess("SeManageVolumePrivilege");
            }
            catch (Exception e)
            {
                Logger.Warn(e, e.Message);
            }
        }

        #region Entity Queries

        /// <summary>
        /// Lazily enumerates a directory with FindFirstFile/FindNextFile, yielding FileInformation
        /// for files and, depending on returnDirectories, for subdirectories, and recursing when
        /// option is AllDirectories. The find handle stays open until the caller finishes or
        /// disposes the enumeration, with one handle per nesting level open during recursion. A
        /// missing or unreadable directory yields nothing instead of throwing. ParentFolder on each
        /// result is the directory string as passed in, not its long form.
        /// </summary>
        public override IEnumerable<FileInformation> GetEntries(
            string directory,
            ReturnDirectories returnDirectories = ReturnDirectories.Never,
            SearchOption option = SearchOption.TopDirectoryOnly,
            Func<FileInformation, bool> predicate = null)
        {
            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            // The "*" pattern matches every entry, e.g. "C:\data" is searched as "C:\data\*";
            // GetValidPath only switches to the long form when the path exceeds LONG_PATH.
            using (var findHandle = NativeMethods.FindFirstFile(Path.Combine(GetValidPath(directory), "*"), findData))
            {
                // An invalid handle ends the sequence without an exception, so callers cannot tell
                // an empty directory from a missing one.
                if (findHandle.IsInvalid)
                {
                    yield break;
                }

                // A do-while is needed because FindFirstFile already filled findData with the
                // first entry.
                do
                {
                    if ((findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                    {
                        int filenameMaxIndex = findData.cFileName.Length;

                        // Skips the "." and ".." entries; the test also drops any one- or
                        // two-character directory name that begins or ends with a dot, such as
                        // ".a".
                        if (filenameMaxIndex <= 2 &&
                            (findData.cFileName[0] == '.' || findData.cFileName[filenameMaxIndex - 1] == '.'))
                        {
                            continue;
                        }

                        FileInformation dirInfo = GetFileInformationFromFindData(directory, findData);

                        // A directory rejected by the predicate is neither yielded nor descended
                        // into, so its whole subtree is pruned.
                        if (predicate != null && !predicate(dirInfo))
                        {
                            continue;
                        }

                        // BeforeChildren and Only yield the directory ahead of its contents; Never
                        // yields no directories but still recurses when AllDirectories is set.
                        if (returnDirectories == ReturnDirectories.BeforeChildren || returnDirectories == ReturnDirectories.Only)
                        {
                            yield return dirInfo;
                        }

                        if (option == SearchOption.AllDirectories)
                        {
                            // Recursion uses the caller's directory string, not the validated one;
                            // the nested call applies GetValidPath again, so a subtree whose paths
                            // grow past LONG_PATH switches to the long form there.
                            string subdirectory = Path.Combine(directory, findData.cFileName);

                            foreach (FileInformation childInfo in GetEntries(subdirectory, returnDirectories, option, predicate))
                            {
                                yield return childInfo;
                            }
                        }

                        // AfterChildren yields the directory only after the nested enumeration has
                        // finished and closed its find handle, which lets DeleteDirectoryContents
                        // remove it as an empty directory.
                        if (returnDirectories == ReturnDirectories.AfterChildren)
                        {
                            yield return dirInfo;
                        }
                    }
                    else
                    {
                        // Only suppresses files entirely; the predicate is not even run for them.
                        if (returnDirectories == ReturnDirectories.Only)
                        {
                            continue;
                        }

                        FileInformation fileInfo = GetFileInformationFromFindData(directory, findData);

                        if (predicate == null || predicate(fileInfo))
                        {
                            yield return fileInfo;
                        }
                    }
                } while (NativeMethods.FindNextFile(findHandle, findData));
            }
        }

        /// <summary>
        /// Looks up a single entry with FindFirstFile on the path itself and returns null for an
        /// empty path or when nothing matches. The handle is closed right away because findData
        /// already holds the entry; ParentFolder comes from Formatting.GetParentDir on the original
        /// path.
        /// </summary>
        public override FileInformation GetEntry(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            using (var findHandle = NativeMethods.FindFirstFile(GetValidPath(path), findData))
            {
                if (findHandle.IsInvalid)
                {
                    return null;
                }
            }

            return GetFileInformationFromFindData(Formatting.GetParentDir(path), findData);
        }

        /// <summary>
        /// Passes the path unchanged to NtQueryAttributesFile, without the long-path conversion the
        /// other queries apply.
        /// </summary>
        public override FileAttributes? GetFileAttributes(string path)
        {
            return NativeMethods.NtQueryAttributesFile(path);
        }

        /// <summary>
        /// True when FindFirstFile finds a match for the path, whether file or directory; the
        /// handle is only opened and closed.
        /// </summary>
        public override bool Exists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            using (var findHandle = NativeMethods.FindFirstFile(GetValidPath(path), findData))
            {
                if (findHandle.IsInvalid)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same lookup as Exists, then checks the directory bit on the found entry; an empty path
        /// or no match gives false.
        /// </summary>
        public override bool DirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            path = GetValidPath(path);
            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            using (var findHandle = NativeMethods.FindFirstFile(path, findData))
            {
                if (findHandle.IsInvalid)
                {
                    return false;
                }
            }

            return (findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
        }

        /// <summary>
        /// Same lookup as Exists, true only when an entry is found and its directory bit is clear.
        /// </summary>
        public override bool FileExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            using (var findHandle = NativeMethods.FindFirstFile(GetValidPath(path), findData))
            {
                if (findHandle.IsInvalid)
                {
                    return false;
                }
            }

            return (findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0;
        }

        #endregion

        #region Links
        /// <summary>
        /// Creates a hard link to an existing file.
        /// </summary>
        /// <param name="existingFilePath">The original file to be linked.</param>
        /// <param name="newFilePath">The new path for a from-now-on linked file.</param>
        /// <returns>True if file linking was successful, else false.</returns>
        public override bool CreateHardLink(string existingFilePath, string newFilePath)
        {
            // Both paths are converted before the call; the native argument order is new link
            // first, existing file second.
            string safeExisting = GetValidPath(existingFilePath);
            string safeNew = GetValidPath(newFilePath);

            bool success = NativeMethods.CreateHardLink(safeNew, safeExisting, IntPtr.Zero);

            if (!success)
            {
                int lastError = Marshal.GetLastWin32Error();

                // Error 3 means the new link's parent directory is missing; it is created and the
                // link attempted once more, and the second result is returned as is.
                if (lastError == 3) // Path not found
                {
                    CreateDirectory(Formatting.GetParentDir(safeNew));
                    success = NativeMethods.CreateHardLink(safeNew, safeExisting, IntPtr.Zero);
                }
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("{0} hard link; existing = {1}, new = {2}", success ? "Created" : "Could not create", existingFilePath, newFilePath);
            }

            return success;
        }

        /// <summary>
        /// Returns the physical sector size used for I/O alignment. It first asks the open handle
        /// via QuerySectorInformationFile, where status 0 gives PhysicalBytesPerSectorForAtomicity.
        /// Otherwise it falls back to the volume of path, cached per root in BlockSizes, and to
        /// 4096 when path is empty or the volume query fails. Example: for "C:\data\a.bin" with a
        /// failing handle query, the volume "C:" is queried once and its answer reused afterwards.
        /// </summary>
        public override int GetDeviceIoBlockSize(SafeFileHandle handle, string path)
        {
            var statusCode = NativeMethods.QuerySectorInformationFile(handle, out var sectorInformation);

            if (statusCode == 0)
            {
                return (int)sectorInformation.PhysicalBytesPerSectorForAtomicity;
            }

            if (string.IsNullOrEmpty(path))
            {
                return 4096;
            }

            // Uses this class's GetPathRoot, then trims the trailing separator so "C:\" and "C:"
            // share one cache key.
            var rootPath = GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar);

            if (BlockSizes.TryGetValue(rootPath, out var blockSize))
            {
                return blockSize;
            }

            // Any exception from opening the volume or querying its alignment is logged at debug
            // level and replaced by 4096, which is then cached like a real answer.
            try
            {
                using (var vhandle = NativeMethods.GetVolumeHandle(rootPath))
                {
                    if (NativeMethods.DeviceIoControlGetAlignment(vhandle, out var alignment))
                    {
                        blockSize = (int)alignment.BytesPerPhysicalSector;
                    }
                    else
                    {
                        blockSize = 4096;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e, e.Message);
                blockSize = 4096;
            }

            BlockSizes[rootPath] = blockSize;

            return blockSize;
        }

        /// <summary>
        /// Gets the number of references to a given file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>The number of references to a given file.</returns>
        public override uint GetHardLinkRefCount(string path)
        {
            // Opens a metadata handle on the path and reads the link count through the handle
            // overload; the handle is disposed before returning.
            using (var handle = NativeMethods.GetHandleForMeta(GetValidPath(path)))
            {
                return GetHardLinkRefCount(handle);
            }
        }

        /// <summary>
        /// Gets the number of references to a given file.
        /// </summary>
        /// <param name="fileStream">The filestream object whose fs to query.</param>
        public override uint GetHardLinkRefCount(FileStream fileStream)
        {
            return GetHardLinkRefCount(fileStream.GetHandleSafely());
        }

        /// <summary>
        /// Returns nNumberOfLinks from GetFileInformationByHandle, or 0 when the handle is invalid
        /// or the call fails, so 0 means the count could not be read.
        /// </summary>
        private uint GetHardLinkRefCount(SafeFileHandle fileHandle)
        {
            return !fileHandle.IsInvalid &&
                   NativeMethods.GetFileInformationByHandle(fileHandle, out var fi) ?
                       fi.nNumberOfLinks :
                       0;
        }

        /// <summary>
        /// Gets a unique ID for the backing volume, if any.
        /// </summary>
        /// <param name="path">Path to file to query.</param>
        /// <returns>A Unique ID if the volume info could be read, else 0.</returns>
        public override ulong GetUniqueVolumeId(string path)
        {
            // A null path throws before any conversion or native call.
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            using (var handle = NativeMethods.GetHandleForMeta(GetValidPath(path)))
            {
                return GetUniqueVolumeId(handle);
            }
        }

        /// <summary>
        /// Gets a unique ID for the backing volume, if any.
        /// </summary>
        /// <param name="fileHandle">The handle to the file to query.</param>
        /// <returns>A Unique ID if the volume info could be read, else 0.</returns>
        public override ulong GetUniqueVolumeId(SafeFileHandle fileHandle)
        {
            if (fileHandle == null)
            {
                throw new ArgumentNullException(nameof(fileHandle));
            }

            // The value is built from the handle's nFileIndexHigh and nFileIndexLow, high half
            // shifted into the upper 32 bits, e.g. high 0x1 and low 0x2 give 0x0000000100000002; a
            // closed, invalid or failing handle gives 0.
            return !fileHandle.IsInvalid &&
                !fileHandle.IsClosed &&
                NativeMethods.GetFileInformationByHandle(fileHandle, out var fi) ?
                    (fi.nFileIndexHigh & 0xFFFFFFFFul) << 32 | fi.nFileIndexLow :
                    0ul;
        }

        /// <summary>
        /// Opens a file by its 64-bit ID on the volume holding path, through NtCreateFileByID
        /// relative to a cached volume handle, and wraps the handle in UncachedFileStream when
        /// disableCache is set or SafeFileStream otherwise. Only Read, Write and ReadWrite are
        /// accepted. A nonzero status or an invalid handle throws IOException carrying the status.
        /// </summary>
        public override FileStream OpenFileWithId(string path, long uniqueId, FileAccess access, FileShare share, bool disableCache, int bufferSize)
        {
            // Only the root of path matters, e.g. "D:\x\y.bin" gives "D:\" and, after trimming,
            // the key "D:"; a path with no root is rejected.
            var root = Path.GetPathRoot(path);

            if (root.IsNullOrEmpty())
            {
                throw new ArgumentException("Path is invalid", nameof(path));
            }
            root = root.TrimEnd(Path.DirectorySeparatorChar);

            // RootHandles is filled here as well; GetFileHandleByUniqueId repeats the same lookup
            // and finds this entry.
            var rootExists = RootHandles.TryGetValue(root, out var rootHandle);

            if (!rootExists || rootHandle.IsInvalid)
            {
                rootHandle = NativeMethods.GetVolumeHandle(root);
                RootHandles[root] = rootHandle;
            }

            const uint FILE_SEQUENTIAL_ONLY = 0x00000004;
            const uint FILE_SYNCHRONOUS_IO_ALERT = 0x00000010;
            const uint FILE_NON_DIRECTORY_FILE = 0x00000040;
            const uint FILE_NO_INTERMEDIATE_BUFFERING = 0x00000008;

            // Synchronous alertable I/O, non-directory target and the sequential access hint are
            // always set; FILE_NO_INTERMEDIATE_BUFFERING is added only when caching is disabled.
            uint options = FILE_SYNCHRONOUS_IO_ALERT | FILE_NON_DIRECTORY_FILE | FILE_SEQUENTIAL_ONLY;

            if (disableCache)
            {
                options |= FILE_NO_INTERMEDIATE_BUFFERING;
            }

            const uint FILE_GENERIC_READ = 0x00120089;
            const uint FILE_GENERIC_WRITE = 0x00120116;

            uint accessMask;

            // ReadWrite combines the generic read and write masks; any other value, including one
            // carrying the extra delete bit, throws.
            switch (access)
            {
                case FileAccess.Read:
                    accessMask = FILE_GENERIC_READ;
                    break;
                case FileAccess.Write:
                    accessMask = FILE_GENERIC_WRITE;
                    break;
                case FileAccess.ReadWrite:
                    accessMask = FILE_GENERIC_READ | FILE_GENERIC_WRITE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(access));
            }

            const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
            const uint FILE_OPEN = 0x00000001;

            // FILE_OPEN opens only an existing file, so an unknown ID fails instead of creating
            // anything; the signed ID is reinterpreted bit for bit as unsigned.
            var handle = GetFileHandleByUniqueId(path,
                new FileId((ulong)uniqueId),
                accessMask,
                share,
                FILE_ATTRIBUTE_NORMAL,
                FILE_OPEN, options,
                out var response
            );

            if (response != 0 || handle.IsInvalid)
            {
                throw new IOException(
                    $"Unable to open file with id {uniqueId}. Status: {response}",
                    new Win32Exception()
                );
            }

            // The uncached stream gets a fixed second size of 65536 here, while OpenFile passes
            // bufferSize for both sizes.
            var result = disableCache ?
                new UncachedFileStream(handle, path, access, bufferSize, 65536) :
                new SafeFileStream(handle, access, bufferSize);
            // The stream was built from a handle, so SetName supplies the path it reports; the
            // value returned is whatever ClearHandleExposedFlag gives back.
            result.SetName(path);
            return result.ClearHandleExposedFlag();
        }

        /// <summary>
        /// Lower-level form of OpenFileWithId: resolves or opens the volume handle for the root of
        /// anyPathInSameVolume and calls NtCreateFileByID with the caller's raw access mask,
        /// attributes, disposition and options. It does not throw on a failed open; the NT status
        /// goes to response and the possibly invalid handle is returned for the caller to check.
        /// </summary>
        public SafeFileHandle GetFileHandleByUniqueId(
            string anyPathInSameVolume,
            FileId uniqueId,
            uint access,
            FileShare shareMode,
            uint fileAttributes,
            uint createDisposition,
            uint options,
            out NativeMethods.NtStatus response)
        {
            var root = Path.GetPathRoot(anyPathInSameVolume);

            if (root.IsNullOrEmpty())
            {
                throw new ArgumentException("Path is invalid", nameof(anyPathInSameVolume));
            }
            root = root.TrimEnd(Path.DirectorySeparatorChar);

            var rootExists = RootHandles.TryGetValue(root, out var rootHandle);

            if (!rootExists || rootHandle.IsInvalid)
            {
                rootHandle = NativeMethods.GetVolumeHandle(root);
                RootHandles[root] = rootHandle;
            }

            response = NativeMethods.NtCreateFileByID(
                out var handle,
                access,
                rootHandle,
                uniqueId.Id,
                out var _,
                IntPtr.Zero,
                fileAttributes,
                shareMode,
                createDisposition,
                options
            );
            return handle;
        }

        /// <summary>
        /// Opens by path through GetFileHandle, asking for unbuffered I/O when disableCache is set,
        /// and wraps the handle like OpenFileWithId does. The delete bit is masked out of access
        /// because the streams only take Read, Write or ReadWrite.
        /// </summary>
        public override FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options, bool disableCache, int bufferSize)
        {
            var handle = GetFileHandle(path, mode, access, share, options, !disableCache);

            var result = disableCache ?
                new UncachedFileStream(handle, path, access & FileAccess.ReadWrite, bufferSize, bufferSize) :
                new SafeFileStream(handle, access & FileAccess.ReadWrite, bufferSize);

            result.SetName(path);
            return result.ClearHandleExposedFlag();
        }

        /// <summary>
        /// Maps FileAccess, including the extra delete bit, to Win32 rights, opens the long-path
        /// form with CreateFile and turns failures into .NET exceptions. Write and ReadWrite always
        /// include DELETE, so Write and Write|FileAccessDelete give the same rights; only the two
        /// read cases differ. For modes that may create a file, a missing parent directory is
        /// created and the open retried once.
        /// </summary>
        public override SafeFileHandle GetFileHandle(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare,
                                                      FileOptions fileOptions, bool allowBuffering)
        {
            uint access;

            switch (fileAccess)
            {
                case FileAccess.Read:
                    access = GENERIC_READ;
                    break;
                case FileAccess.Read | FileAccessDelete:
                    access = GENERIC_READ | DELETE;
                    break;
                case FileAccess.Write:
                    access = GENERIC_WRITE | DELETE;
                    break;
                case FileAccess.Write | FileAccessDelete:
                    access = GENERIC_WRITE | DELETE;
                    break;
                case FileAccess.ReadWrite:
                    access = GENERIC_READ | GENERIC_WRITE | DELETE;
                    break;
                case FileAccess.ReadWrite | FileAccessDelete:
                    access = GENERIC_READ | GENERIC_WRITE | DELETE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileAccess));
            }

            // Always uses the long form here, regardless of length, unlike GetValidPath.
            var longPath = GetLongPath(path);

            // When buffering is not allowed the no-buffering bit is added; the FileOptions value
            // is passed to CreateFile as raw flags.
            var options = (uint)(!allowBuffering ? fileOptions | FileOptionsNoBuffering : fileOptions);
            var handle = NativeMethods.CreateFile(longPath, access, fileShare, IntPtr.Zero, fileMode, options, IntPtr.Zero);

            if (!handle.IsInvalid)
            {
                return handle;
            }

            // Win32Exception with no arguments reads the last Win32 error, so it has to be created
            // before any other native call can overwrite that error.
            var ex = new Win32Exception();
            switch (ex.NativeErrorCode)
            {
                case 2:
                    throw new FileNotFoundException(ex.Message, path, ex);

                // Error 3 means a directory is missing. Only Create, CreateNew and OpenOrCreate
                // get the parent built; Open, Truncate and Append fall straight to
                // DirectoryNotFoundException.
                case 3:
                    if (fileMode == FileMode.Create || fileMode == FileMode.CreateNew || fileMode == FileMode.OpenOrCreate)
                    {
                        try
                        {
                            // Find the deepest missing directory
                            var index = longPath.LastIndexOf(Path.DirectorySeparatorChar);
                            // Example: "\\?\C:\a\b\f.txt" becomes "\\?\C:\a\b", which is created
                            // together with any missing ancestors.
                            CreateDirectoryInternal(longPath.Remove(index), true);
                        }
                        catch (Exception e)
                        {
                            throw new DirectoryNotFoundException(e.Message, new FileNotFoundException(e.Message, path, e));
                        }

                        handle = NativeMethods.CreateFile(longPath, access, fileShare, IntPtr.Zero, fileMode, options, IntPtr.Zero);
                    }

                    // If the retry also fails, the thrown exception still carries the message from
                    // the first failure.
                    if (handle.IsInvalid)
                    {
                        throw new DirectoryNotFoundException(ex.Message, new FileNotFoundException(ex.Message, path, ex));
                    }
                    break;

                default:
                    throw new IOException($"Unable to open '{path}' ({ex.Message})", ex);
            }

            return handle;
        }

        #endregion

        #region File Operations

        /// <summary>
        /// Resolves through GetFullPathName, so relative segments and the current directory are
        /// applied; null maps to null.
        /// </summary>
        public override string GetFullPath(string path)
        {
            if (path == null)
            {
                return null;
            }

            return NativeMethods.GetFullPathName(path);
        }

        /// <summary>
        /// Paths up to LONG_PATH characters are returned untouched; longer ones get the "\\?\"
        /// form, e.g. a 300-character "C:\..." path becomes "\\?\C:\...".
        /// </summary>
        private string GetValidPath(string path)
        {
            return path.Length <= LONG_PATH ? path : GetLongPath(path);
        }

        private const int LONG_PATH = 244; // 260 (maximum path) - 12 (the 8.3 file name) - 4 (for "dir\").

        /// <summary>
        /// Prefixes a path with "\\?\" so Win32 calls accept it past the usual length limit. Paths
        /// already starting with "\\.\" or "\\?\" pass through unchanged; UNC "\\server\share"
        /// becomes "\\?\UNC\server\share"; anything else becomes "\\?\" plus the path. In the two
        /// rewritten cases forward slashes become backslashes, e.g. "C:/a/b" becomes "\\?\C:\a\b".
        /// </summary>
        private static string NormalisePath(string path)
        {
            bool isUnc = path.Length > 2 && path[0] == '\\' && path[1] == '\\';
            bool isDevicePath = isUnc && path.Length > 4 && path[2] == '.' && path[3] == '\\';
            bool isUncLong = isUnc && path.Length > 4 && path[2] == '?' && path[3] == '\\';

            return isDevicePath || isUncLong ?
                       path :
                       isUnc ?
                           "\\\\?\\UNC\\" + path.Substring(2).Replace('/', '\\') :
                           "\\\\?\\" + path.Replace('/', '\\');
        }

        /// <summary>
        /// The "\\?\" prefix turns off Win32 path normalisation, so a result still holding ".." or
        /// ".\" is handed to GetFullPath; any other path is returned as NormalisePath built it.
        /// </summary>
        public override string GetLongPath(string path)
        {
            string result = NormalisePath(path);

            if (result.Contains("..") || result.Contains(".\\"))
            {
                result = GetFullPath(result);
            }

            return result;
        }

        /// <summary>
        /// Creates the directory and every missing ancestor; a directory that already exists is not
        /// an error.
        /// </summary>
        public override void CreateDirectory(string path)
        {
            CreateDirectoryInternal(GetLongPath(path), true);
        }

        /// <summary>
        /// On error 3 with allLevels set, first creates the parent (recursively, the same way),
        /// then retries this level with allLevels false, so a second "path not found" throws
        /// instead of recursing again. Error 183 counts as success; other errors become
        /// IOException.
        /// </summary>
        private static void CreateDirectoryInternal(string longPath, bool allLevels)
        {
            if (NativeMethods.CreateDirectory(longPath, IntPtr.Zero))
            {
                return;
            }

            Win32Exception ex = new Win32Exception();

            switch (ex.NativeErrorCode)
            {
                case 3: // Path not found
                    var index = longPath.LastIndexOf(Path.DirectorySeparatorChar);

                    // An index of 3 or less means only the prefix's own separator remains, e.g.
                    // "\\?\C:", so there is no parent left to create.
                    if (!allLevels || index <= 3)
                    {
                        throw new DirectoryNotFoundException(ex.Message,
                            new FileNotFoundException(ex.Message, longPath, ex));
                    }

                    CreateDirectoryInternal(longPath.Remove(index), true);
                    CreateDirectoryInternal(longPath, false);
                    break;
                case 183: // Already exists
                    break;
                default:
                    throw new IOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Null or empty is returned as is; longer paths are cut to LONG_PATH characters before
        /// Path.GetPathRoot, which only reads the start of the path.
        /// </summary>
        public override string GetPathRoot(string path)
        {
            if (path.IsNullOrEmpty())
            {
                return path;
            }

            if (path.Length > LONG_PATH)
                path = path.Substring(0, LONG_PATH);

            return Path.GetPathRoot(path);
        }

        /// <summary>
        /// Moves with MoveFileEx, replacing an existing target, and also allowing a copy-and-delete
        /// across volumes when copyAllowed is set. Some failures get a targeted retry: a missing
        /// target directory is created, and a target that denies access is renamed aside first.
        /// Anything not recovered ends in IOException carrying the last error.
        /// </summary>
        public override void MoveFileAndReplaceTarget(string sourcePath, string targetPath, bool copyAllowed = true)
        {
            var safeSourcePath = GetValidPath(sourcePath);
            var safeTargetPath = GetValidPath(targetPath);

            NativeMethods.MoveFileFlags flags = copyAllowed ? NativeMethods.MoveFileFlags.MOVEFILE_REPLACE_EXISTING | NativeMethods.MoveFileFlags.MOVEFILE_COPY_ALLOWED : NativeMethods.MoveFileFlags.MOVEFILE_REPLACE_EXISTING;

            if (NativeMethods.MoveFileEx(safeSourcePath, safeTargetPath, flags))
            {
                return;
            }

            var ex = new Win32Exception();

            switch (ex.NativeErrorCode)
            {
                case 2: // ERROR_FILE_NOT_FOUND
                    throw new FileNotFoundException("Unable to move " + sourcePath + " to " + targetPath + ": " + ex.Message, sourcePath, ex);
                // If the target's parent is missing it is created and the move retried once; if
                // the parent already existed, the original error is reported.
                case 3:
                    var dirPath = Formatting.GetParentDir(safeTargetPath);
                    if (!DirectoryExists(dirPath))
                    {
                        CreateDirectoryInternal(dirPath, true);
                        if (NativeMethods.MoveFileEx(safeSourcePath, safeTargetPath, flags))
                        {
                            return;
                        }
                        else
                        {
                            ex = new Win32Exception();
                        }
                    }
                    break;
                // Error 5: the existing target is moved to "<target>.<guid>.old", the source moved
                // into place and the old copy deleted through Storage.FileSystem. If the second
                // move fails, the old file is moved back to the target path and the exception from
                // the failed move is thrown.
                case 5:
                    // The GUID keeps the aside name unique; it is built from the original
                    // targetPath, not the long form.
                    var oldPath = targetPath + "." + Guid.NewGuid() + ".old";
                    if (!NativeMethods.MoveFileEx(safeTargetPath, oldPath, flags))
                    {
                        ex = new Win32Exception();
                    }
                    else
                    {
                        if (NativeMethods.MoveFileEx(safeSourcePath, safeTargetPath, flags))
                        {
                            Storage.FileSystem.DeleteFile(oldPath);
                            return;
                        }
                        else
                        {
                            ex = new Win32Exception();
                            NativeMethods.MoveFileEx(oldPath, safeTargetPath, flags);
                        }
                    }
                    break;
            }

            throw new IOException("Unable to move " + sourcePath + " to " + targetPath + ": " + ex.Message, ex);
        }

        /// <summary>
        /// Ordinal and case-insensitive, the same rule GetComparison reports, so comparers and
        /// comparisons from this class agree.
        /// </summary>
        public override StringComparer GetComparer()
        {
            return StringComparer.OrdinalIgnoreCase;
        }

        public override StringComparison GetComparison()
        {
            return StringComparison.OrdinalIgnoreCase;
        }

        /// <summary>
        /// Sets the file length through the handle with FILE_END_OF_FILE_INFO; a larger value
        /// extends the file and a smaller one truncates it. A failure throws Win32Exception from
        /// the last error.
        /// </summary>
        public override void SetEndOfFile(SafeFileHandle fileHandle, long endOfFile)
        {
            NativeMethods.FILE_END_OF_FILE_INFO file_end_of_file_info;
            file_end_of_file_info.EndOfFile = endOfFile;
            if (!NativeMethods.SetFileInformationByHandle(fileHandle, file_end_of_file_info))
                throw new Win32Exception();
        }

        /// <summary>
        /// Only LastWriteTime is filled; the other FILE_BASIC_INFO fields stay zero, which
        /// SetFileInformationByHandle reads as "leave unchanged". ToFileTimeUtc throws for dates
        /// before 1601.
        /// </summary>
        public override void SetLastWriteTimeUtc(SafeFileHandle fileHandle, DateTime lastWriteTimeUtc)
        {
            NativeMethods.FILE_BASIC_INFO file_date_time_info = new NativeMethods.FILE_BASIC_INFO() { LastWriteTime = lastWriteTimeUtc.ToFileTimeUtc() };
            if (!NativeMethods.SetFileInformationByHandle(fileHandle, file_date_time_info))
                throw new Win32Exception();
        }

        /// <summary>
        /// Delegates to NativeMethods.SetFileRenameOnClose with only newPath and replaceIfExists.
        /// </summary>
        public override void RenameOpenFile(SafeFileHandle fileHandle, string oldPath, string newPath, bool replaceIfExists = false)
        {
            NativeMethods.SetFileRenameOnClose(fileHandle, newPath, replaceIfExists);
        }

        /// <summary>
        /// Delegates to NativeMethods.SetFileDeleteOnClose with true for the given handle.
        /// </summary>
        public override void DeleteOpenFileOnClose(SafeFileHandle fileHandle, string filePath)
        {
            NativeMethods.SetFileDeleteOnClose(fileHandle, true);
        }

        /// <summary>
        /// Builds, but does not throw, a .NET exception for a Win32 error code, with a message
        /// naming path when one is given. Codes 183 and 80 with an empty path, and any unlisted
        /// code, fall through to a generic IOException whose text comes from
        /// NativeMethods.GetMessage and whose HResult comes from MakeHRFromErrorCode.
        /// </summary>
        private Exception GetWinIOError(int errorCode, string path)
        {
            switch (errorCode)
            {
                case 2:
                    if (path.IsNullOrEmpty())
                    {
                        return new FileNotFoundException("Unable to find the specified file.");
                    }
                    else
                    {
                        return new FileNotFoundException("Could not find file '" + path + "'.");
                    }

                case 3:
                    if (path.IsNullOrEmpty())
                    {
                        return new DirectoryNotFoundException("Could not find a part of the path.");
                    }
                    else
                    {
                        return new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
                    }

                case 5:
                    if (path.IsNullOrEmpty())
                    {
                        return new UnauthorizedAccessException("Access to the path is denied.");
                    }
                    else
                    {
                        return new UnauthorizedAccessException("Access to the path '" + path + "' is denied");
                    }

                case 183: // ERROR_ALREADY_EXISTS
                    if (!path.IsNullOrEmpty())
                    {
                        return new IOException("Cannot create '" + path + "' because a file or directory with the same name already exists.", NativeMethods.MakeHRFromErrorCode(errorCode));
                    }
                    break;

                case 206: // ERROR_FILENAME_EXCED_RANGE
                    return new PathTooLongException("The specified path, file name, or both are too long. The fully qualified file name must be less than 260 characters, and the directory name must be less than 248 characters.");

                case 15: // ERROR_INVALID_DRIVE
                    return new DriveNotFoundException("Could not find the drive '" + path + "'. The drive might not be ready or might not be mapped.");

                case 87: // ERROR_INVALID_PARAMETER
                    return new IOException(NativeMethods.GetMessage(errorCode, path), NativeMethods.MakeHRFromErrorCode(errorCode));

                case 32: //ERROR_SHARING_VIOLATION
                    if (path.IsNullOrEmpty())
                    {
                        return new IOException("The process cannot access the file because it is being used by another process.", NativeMethods.MakeHRFromErrorCode(errorCode));
                    }

                    return new IOException("The process cannot access the file '" + path + "' because it is being used by another process.", NativeMethods.MakeHRFromErrorCode(errorCode));

                case 80: // ERROR_FILE_EXISTS
                    if (!path.IsNullOrEmpty())
                    {
                        return new IOException("The file '" + path + "' already exists.", NativeMethods.MakeHRFromErrorCode(errorCode));
                    }
                    break;

                // Cancelled I/O surfaces as OperationCanceledException rather than as an
                // IOException.
                case 995: // ERROR_OPERATION_ABORTED
                    return new OperationCanceledException();
            }

            return new IOException(NativeMethods.GetMessage(errorCode, path), NativeMethods.MakeHRFromErrorCode(errorCode));
        }

        /// <summary>
        /// Deletes one file and returns true when it is gone, including when it never existed.
        /// While Storage.DeletesDisabled is set it returns true at once without deleting. On access
        /// denied the attributes are reset to Normal and the delete tried once more. Any other
        /// failure is logged, then rethrown or, with ignoreAllErrors, turned into false.
        /// </summary>
        public override bool DeleteFile(string path, bool ignoreAllErrors = false)
        {
            // The long form, when used, also appears in the trace log and in exception messages.
            path = GetValidPath(path);

            try
            {
                Logger.Trace(Resources.Deleting_x, path);

                if (Storage.DeletesDisabled)
                {
                    return true;
                }

                try
                {
                    return PerformDeletion();
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (FileNotFoundException)
                {
                    return true;
                }
                catch (UnauthorizedAccessException) // Marked as readonly or hidden?
                {
                    // Clearing read-only or hidden attributes lets the second attempt succeed; a
                    // file that vanished meanwhile is ignored here and treated as deleted by
                    // PerformDeletion.
                    try
                    {
                        SetFileAttributes(path, FileAttributes.Normal);
                    }
                    catch (DirectoryNotFoundException)
                    {

                    }
                    catch (FileNotFoundException)
                    {

                    }
                    // A second failure is not caught by the sibling handlers and reaches the outer
                    // catch.
                    return PerformDeletion();
                }
            }
            catch (Exception e)
            {
                var error = e.Message;
                Logger.Debug(e, error);

                if (ignoreAllErrors)
                {
                    return false;
                }

                throw;
            }

            // Local helper sharing path with the enclosing method; codes 2 and 3 count as deleted,
            // and other codes throw what GetWinIOError builds, e.g. 5 becomes
            // UnauthorizedAccessException, which triggers the retry above.
            bool PerformDeletion()
            {
                if (NativeMethods.DeleteFile(path))
                {
                    return true;
                }

                var errorCode = Marshal.GetLastWin32Error();
                switch (errorCode)
                {
                    case 2: // File not found
                    case 3: // Directory not found
                        return true;

                    default:
                        throw GetWinIOError(errorCode, path);
                }
            }
        }

        /// <summary>
        /// Empties the directory through DeleteDirectoryContents, then removes it, treating a
        /// missing directory as done. If removal is denied and the directory still exists, it waits
        /// 500 ms, resets its attributes and tries once more, letting a second failure propagate.
        /// sleepTime is passed on to pause between file deletions.
        /// </summary>
        public override void DeleteDirectory(string path, int? sleepTime = null)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            path = GetValidPath(path);

            DeleteDirectoryContents(path, sleepTime);

            try // Attempt to be safe --- access may not have been freed yet after DeleteDirectoryContents
            {
                Logger.Trace(Resources.Deleting_x, path);
                RemoveDirectory(path, true);
            }
            catch (UnauthorizedAccessException)
            {
                if (DirectoryExists(path))
                {
                    System.Threading.Thread.Sleep(500); //Wait a bit out of safety
                    Logger.Trace(Resources.Deleting_x + " (Second attempt)", path);

                    try
                    {
                        SetFileAttributes(path, FileAttributes.Normal);
                    }
                    catch (DirectoryNotFoundException)
                    {

                    }
                    catch (FileNotFoundException)
                    {

                    }
                    RemoveDirectory(path, true);
                }
            }
        }

        /// <summary>
        /// Walks the whole tree with AfterChildren, so every file and subdirectory below a
        /// directory is handled before that directory is removed. Directories denied removal get
        /// their attributes reset and one more try. Files that still deny access after DeleteFile's
        /// own retry are skipped silently. Other errors, such as a non-empty directory, propagate
        /// and stop the walk.
        /// </summary>
        public override void DeleteDirectoryContents(string path, int? sleepTime = null)
        {
            path = GetValidPath(path);

            // Entries are deleted while this lazy enumeration is still running; each subdirectory
            // is yielded only after the find handle over its contents has been closed.
            var entries = GetEntries(path, ReturnDirectories.AfterChildren, SearchOption.AllDirectories);

            foreach (var info in entries)
            {
                string itemPath = GetValidPath(info.FullPath);

                if (info.IsDirectory)
                {
                    try
                    {
                        RemoveDirectory(itemPath, true);
                        continue;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        try
                        {
                            SetFileAttributes(itemPath, FileAttributes.Normal);
                        }
                        catch (DirectoryNotFoundException)
                        {

                        }
                        catch (FileNotFoundException)
                        {

                        }
                        RemoveDirectory(itemPath, true);
                        continue;
                    }
                }

                try
                {
                    DeleteFile(itemPath);
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // The pause follows only completed file deletions, not directories or skipped
                // files.
                if (sleepTime != null)
                {
                    System.Threading.Thread.Sleep(sleepTime.Value);
                }
            }
        }

        /// <summary>
        /// Removes an empty directory. Codes 2 and 3 return quietly only when ignoreErrorIfNotFound
        /// is set; 145 gets its own "not empty" IOException; other codes go through GetWinIOError.
        /// </summary>
        public override void RemoveDirectory(string path, bool ignoreErrorIfNotFound = false)
        {
            path = GetValidPath(path);

            if (!NativeMethods.RemoveDirectory(path))
            {
                int error = Marshal.GetLastWin32Error();

                switch (error)
                {
                    case 2: // File not found
                    case 3: // Directory not found
                        if (ignoreErrorIfNotFound)
                        {
                            return;
                        }
                        else
                        {
                            throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
                        }
                    case 145: // Not empty
                        throw new IOException("Directory '" + path + "' is not empty.", NativeMethods.MakeHRFromErrorCode(error));

                    default:
                        throw GetWinIOError(error, path);
                }
            }
        }

        /// <summary>
        /// Replaces the whole attribute set; the delete methods call it with Normal to clear
        /// read-only and hidden before retrying. Failures throw what GetWinIOError builds.
        /// </summary>
        public override void SetFileAttributes(string path, FileAttributes attributes)
        {
            path = GetValidPath(path);

            if (NativeMethods.SetFileAttributes(path, attributes))
            {
                return;
            }

            int code = Marshal.GetLastWin32Error();
            throw GetWinIOError(code, path);
        }

        #endregion

        #region private

        /// <summary>
        /// Joins two 32-bit halves into one 64-bit value, e.g. hi 1 and lo 5 give 4294967301; a hi
        /// of 0x80000000 or more gives a negative result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long Combine(uint hi, uint lo)
        {
            return (lo & 0xffffffffL) | ((long)hi << 32);
        }

        /// <summary>
        /// Size comes from the two size halves, and creation and last-write times from FILETIME
        /// halves read as UTC; the last access time is not copied.
        /// </summary>
        private static FileInformation GetFileInformationFromFindData(string parentFolder, NativeMethods.WIN32_FIND_DATA findData)
        {
            long creationTime = Combine(findData.ftCreationTime_dwHighDateTime, findData.ftCreationTime_dwLowDateTime);
            long lastWriteTime = Combine(findData.ftLastWriteTime_dwHighDateTime, findData.ftLastWriteTime_dwLowDateTime);

            return new FileInformation
                {
                    Name = findData.cFileName,
                    ParentFolder = parentFolder,
                    Attributes = (FileAttributes)findData.dwFileAttributes,
                    Size = Combine(findData.nFileSizeHigh, findData.nFileSizeLow),
                    CreationTimeUtc = DateTime.FromFileTimeUtc(creationTime),
                    LastWriteTimeUtc = DateTime.FromFileTimeUtc(lastWriteTime)
                };
        }

        /// <summary>
        /// Sets hard minimum and maximum sizes of the system file cache. Null disables the hard
        /// limit on that side, a positive value enables it, and zero or a negative value is passed
        /// with no enable or disable flag for that side. SeIncreaseQuotaPrivilege is requested
        /// first; a failed final call throws Win32Exception.
        /// </summary>
        public static void SetSystemFileCacheSize(long? min, long? max)
        {
            // Example: two calls in a row with the same positive max do the work only once,
            // whatever min is on the second call.
            if (max.HasValue && max.Value > 0 && max.Value == _currentSystemFileCacheSize)
            {
                return;
            }

            // Enable the privilege required to change the system file cache size
            NativeMethods.GrantPrivilegeToCurrentProcess("SeIncreaseQuotaPrivilege");

            uint cacheFlags = 0;

            IntPtr minimumCacheSize;

            if (min.HasValue)
            {
                minimumCacheSize = new IntPtr(min.Value);

                if (min.Value > 0)
                {
                    cacheFlags = NativeMethods.FileCacheFlags.FILE_CACHE_MIN_HARD_ENABLE;
                }
            }
            else
            {
                minimumCacheSize = IntPtr.Zero;
                cacheFlags = NativeMethods.FileCacheFlags.FILE_CACHE_MIN_HARD_DISABLE;
            }

            IntPtr maximumCacheSize;

            if (max.HasValue)
            {
                maximumCacheSize = new IntPtr(max.Value);

                if (max.Value > 0)
                {
                    cacheFlags |= NativeMethods.FileCacheFlags.FILE_CACHE_MAX_HARD_ENABLE;
                    // Recorded only for positive maximums; a null or zero max leaves the previous
                    // value in place.
                    _currentSystemFileCacheSize = max.Value;
                }
            }
            else
            {
                maximumCacheSize = IntPtr.Zero;
                cacheFlags |= NativeMethods.FileCacheFlags.FILE_CACHE_MAX_HARD_DISABLE;
            }
            if (!NativeMethods.SetSystemFileCacheSize(minimumCacheSize, maximumCacheSize, cacheFlags))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Resolves the mount point holding drive with GetVolumePathName and returns SPDriveInfo
        /// over a DriveInfo pointed at that mount point. DriveInfo is created for the system folder
        /// and its private "_name" field is then set by reflection; if that field is not found, the
        /// object keeps describing the system drive. Null or empty input (ArgumentNullException is
        /// an ArgumentException), a failed lookup and IOException all give null.
        /// </summary>
        public override SPDriveInfo GetDriveInfo(string drive)
        {
            try
            {
                // We need a valid drive string or a non-empty string.
                if (string.IsNullOrEmpty(drive))
                {
                    throw new ArgumentNullException(nameof(drive));
                }

                // A trailing backslash is added, e.g. "D:" becomes "D:\", before the volume path
                // lookup.
                if (!drive.EndsWith("\\"))
                {
                    drive += "\\";
                }

                // 32768 characters covers the longest "\\?\" path Win32 accepts.
                StringBuilder sb = new StringBuilder(32768);
                if (!NativeMethods.GetVolumePathName(GetValidPath(drive), sb, (uint)sb.Capacity))
                {
                    Win32Exception exp = new Win32Exception();
                    Logger.Debug(exp);
                    return null;
                }

                // We call the following rather convoluted line to get a DriveInfo object associated with our drive.
                DriveInfo driveInfo = new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));

                // We then dynamically set the associated drive path so we can read it's stats.
                FieldInfo fi = typeof(DriveInfo).GetField("_name", BindingFlags.FlattenHierarchy | BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic);
                fi?.SetValue(driveInfo, sb.ToString());

                return new SPDriveInfo(driveInfo);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (IOException ex)
            {
                Logger.Debug(ex);
                return null;
            }
        }

        #endregion

        #region NTFS specific operations

        /// <summary>
        /// Normalises streamName with GetFullStreamName and asks NativeMethods whether filePath has
        /// that stream; filePath is passed without GetValidPath.
        /// </summary>
        public bool HasNamedDataStream(string filePath, string streamName)
        {
            streamName = GetFullStreamName(streamName);

            return NativeMethods.HasNamedDataStream(filePath, streamName, null);
        }

        /// <summary>
        /// Lazily filters GetEntries to entries that have the stream; shouldRemove is forwarded
        /// unchanged to NativeMethods.HasNamedDataStream for each entry.
        /// </summary>
        public IEnumerable<FileInformation> GetEntriesWithNamedDataStream(
            string directory,
            string streamName,
            ReturnDirectories returnDirectories = ReturnDirectories.Never,
            SearchOption option = SearchOption.TopDirectoryOnly,
            Func<FileInformation, bool> predicate = null,
            Func<NativeMethods.WIN32_FIND_STREAM_DATA, bool> shouldRemove = null )
        {
            streamName = GetFullStreamName(streamName);

            return GetEntries(directory, returnDirectories, option, predicate)
                .Where(f => NativeMethods.HasNamedDataStream(f.FullPath, streamName, shouldRemove));
        }

        #endregion

        #region Volume info

        /// <summary>
        /// Lists volume GUID paths with FindFirstVolume/FindNextVolume. Buffers hold 261 characters
        /// while 260 is passed as the size. Throws Win32Exception when the search cannot start, and
        /// a wrapping exception when it stops on an error other than 0 or 18.
        /// </summary>
        public static IEnumerable<string> GetVolumes()
        {
            List<string> volumes = new List<string>();

            const int BuffSize = 260 + 1;
            var volume = new StringBuilder(BuffSize);

            var handle = NativeMethods.FindFirstVolume(volume, 260u);
            volumes.Add(volume.ToString());

            if (handle.IsInvalid)
            {
                throw new Win32Exception();
            }

            while (NativeMethods.FindNextVolume(handle, volume, 260u))
            {
                volumes.Add(volume.ToString());
            }

            // Read right after the loop, so the code is the one left by the last FindNextVolume
            // call.
            int errCode = Marshal.GetLastWin32Error();

            // Error 18 (no more files), or no error at all, ends the enumeration normally. Any
            // other error throws after the find handle is closed.
            if (errCode == 0 || errCode == 18) // ERROR_NO_MORE_FILES
            {
                NativeMethods.FindVolumeClose(handle);
                return volumes;
            }

            NativeMethods.FindVolumeClose(handle);
            throw new Exception("Unable to retrieve list of volumes.", new Win32Exception(errCode));
        }

        /// <summary>
        /// Maps a mount point such as "C:\" to its volume GUID path; on failure it logs, returns
        /// false and hands back the mount point itself as volumeName.
        /// </summary>
        public static bool GetVolumeName(string volumeMountPoint, out string volumeName)
        {
            Logger.Debug("GetVolumeName for {0}", volumeMountPoint);

            const int BuffSize = 260 + 1;
            var volume = new StringBuilder(BuffSize);

            if (NativeMethods.GetVolumeNameForVolumeMountPoint(volumeMountPoint, volume, BuffSize))
            {
                volumeName = volume.ToString();
                return true;
            }

            Logger.Debug(new Win32Exception(), "Unable to get volume name for {0}", volumeMountPoint);

            volumeName = volumeMountPoint;

            return false;
        }

        /// <summary>
        /// Builds a map from each volume GUID path to its device path. Separators and '?' are
        /// trimmed from both ends before QueryDosDevice, e.g. "\\?\Volume{x}\" becomes "Volume{x}".
        /// Volumes whose device lookup fails are left out; the error check after the loop mirrors
        /// GetVolumes.
        /// </summary>
        public static Dictionary<string, string> GetVolumeNames()
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            const int BuffSize = 260 + 1;
            var volume = new StringBuilder(BuffSize);

            var handle = NativeMethods.FindFirstVolume(volume, 260u);

            if (handle.IsInvalid)
            {
                throw new Win32Exception();
            }

            var split = new[] { Path.DirectorySeparatorChar, '?' };

            do
            {
                var volumeName = volume.ToString();
                Logger.Trace("Found volume: {0}", volumeName);

                if (QueryDosDevice(volumeName.Trim(split), out var volumePath))
                {
                    Logger.Debug("Found volume name {0} for {1}", volumeName, volumePath);

                    results[volumeName] = volumePath;
                }
            }
            while (NativeMethods.FindNextVolume(handle, volume, 260u));

            var errCode = Marshal.GetLastWin32Error();

            if (errCode == 0 || errCode == 18) // ERROR_NO_MORE_FILES
            {
                NativeMethods.FindVolumeClose(handle);
                return results;
            }

            throw new Exception("Unable to get volume names.", new Win32Exception());
        }

        /// <summary>
        /// Reverse lookup: walks all volumes and returns the GUID path whose device path equals
        /// volumeMountPoint with an ordinal, case-sensitive comparison. The value compared is
        /// QueryDosDevice output, so volumeMountPoint matches only in that device-path form. The
        /// handle is closed on a match; with no match volumeName is set back to volumeMountPoint
        /// and false is returned.
        /// </summary>
        public static bool FindVolumeName(string volumeMountPoint, out string volumeName)
        {
            Logger.Debug("FindVolumeName for {0}", volumeMountPoint);

            const int BuffSize = 260 + 1;
            var volume = new StringBuilder(BuffSize);

            var handle = NativeMethods.FindFirstVolume(volume, 260u);

            if (handle.IsInvalid)
            {
                throw new Win32Exception();
            }

            var split = new[] { Path.DirectorySeparatorChar, '?' };

            do
            {
                // volumeName is overwritten on each pass, so on a match it holds the untrimmed
                // GUID path.
                volumeName = volume.ToString();
                Logger.Trace("Found volume: {0}", volumeName);

                if (QueryDosDevice(volumeName.Trim(split), out var volumePath))
                {
                    Logger.Trace("Found volume path {0} for {1}", volumePath, volumeName);

                    if (volumePath.Equals(volumeMountPoint))
                    {
                        Logger.Debug("Found volume name {0} for {1}", volumeName, volumePath);

                        NativeMethods.FindVolumeClose(handle);

                        return true;
                    }
                }
                else
                {
                    Logger.Trace("Found volume name but no QueryDosDevice result for {0}", volumeName);
                }
            }
            while (NativeMethods.FindNextVolume(handle, volume, 260u));

            var errCode = Marshal.GetLastWin32Error();

            if (errCode == 0 || errCode == 18) // ERROR_NO_MORE_FILES
            {
                NativeMethods.FindVolumeClose(handle);
                Logger.Debug("Unable to find volume name for {0}", volumeMountPoint);
            }
            else
            {
                Logger.Debug(new Win32Exception(), "Unable to find volume name for {0}", volumeMountPoint);
            }

            volumeName = volumeMountPoint;

            return false;
        }

        /// <summary>
        /// Returns the text QueryDosDevice writes for a device name; a zero return is logged, and
        /// volumePath then echoes the input with a false result.
        /// </summary>
        public static bool QueryDosDevice(string volumeMountPoint, out string volumePath)
        {
            Logger.Debug("QueryDosDevice for {0}", volumeMountPoint);

            const int BuffSize = 260 + 1;
            var volume = new StringBuilder(BuffSize);
            var bufferLen = NativeMethods.QueryDosDevice(volumeMountPoint, volume, BuffSize);

            if (bufferLen > 0)
            {
                volumePath = volume.ToString();

                return true;
            }

            Logger.Debug(new Win32Exception());

            volumePath = volumeMountPoint;

            return false;
        }

        /// <summary>
        /// Reads only the file system flags of a volume root and reports whether it supports
        /// encryption and named streams; the name, serial and file system name are discarded.
        /// Failure throws with the last Win32 error as the inner exception.
        /// </summary>
        public static VolumeInformation GetVolumeInformation(string volume)
        {
            var lpVolumeNameBuffer = new StringBuilder(261);
            var lpFileSystemNameBuffer = new StringBuilder(261);

            if (NativeMethods.GetVolumeInformation(volume, lpVolumeNameBuffer, 260u, out _, out _, out uint flags, lpFileSystemNameBuffer, 260u))
            {
                return new VolumeInformation(
                    (flags & ProtocolDefines.FILE_SUPPORTS_ENCRYPTION) == ProtocolDefines.FILE_SUPPORTS_ENCRYPTION,
                    (flags & ProtocolDefines.FILE_NAMED_STREAMS) == ProtocolDefines.FILE_NAMED_STREAMS);
            }

            throw new Exception("Unable to get Volume Information for " + volume, new Win32Exception(Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// Expands a stream name to ":name:$DATA". Worked cases: "" gives "::$DATA"; "foo" gives
        /// ":foo:$DATA"; ":foo" gives ":foo:$DATA"; "foo:$DATA" gives ":foo:$DATA"; "$DATA" gives
        /// "::$DATA"; ":foo:$DATA" is returned unchanged.
        /// </summary>
        private static string GetFullStreamName(string streamName)
        {
            const string DefaultStreamSuffix = "::" + AlternateDataStreamSuffix;

            if (streamName.Length == 0)
            {
                return DefaultStreamSuffix;
            }

            if (streamName[0] == ':')
            {
                return streamName.EndsWith(AlternateDataStreamSuffix) ?
                           streamName :
                           streamName + ":" + AlternateDataStreamSuffix;
            }

            return streamName.EndsWith(AlternateDataStreamSuffix) ?
                       AlternateDataStreamSuffix.Length == streamName.Length ?
                           "::" + streamName :
                           ":" + streamName :
                       ":" + streamName + ":" + AlternateDataStreamSuffix;
        }
        #endregion

        #region Reparse Point Handling

        /// <summary>
        /// Opens filename itself, not what it points to, for writing, creating it when missing, and
        /// sets a GUID-tagged reparse point built from tag, GUID and data; the handle is closed in
        /// finally even when setting fails.
        /// </summary>
        public static void CreateReparsePoint(string filename, uint reparseTag, Guid reparseGuid, byte[] reparseData)
        {
            SafeFileHandle fileHandle = NativeMethods.CreateFile(filename, GENERIC_WRITE, FileShare.ReadWrite, IntPtr.Zero, FileMode.OpenOrCreate, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);

            try
            {
                NativeMethods.REPARSE_GUID_DATA_BUFFER reparseDataBuffer = new NativeMethods.REPARSE_GUID_DATA_BUFFER(reparseTag, reparseGuid, reparseData);
                NativeMethods.SetReparsePoint(fileHandle, reparseDataBuffer);
            }
            finally
            {
                fileHandle.Close();
            }
        }

        /// <summary>
        /// Same open as the static overload, but writes the caller's already-built reparse buffer
        /// as raw bytes with its length.
        /// </summary>
        public void CreateReparsePoint(string filename, byte[] rawReparseData)
        {
            SafeFileHandle fileHandle = NativeMethods.CreateFile(filename, GENERIC_WRITE, FileShare.ReadWrite, IntPtr.Zero, FileMode.OpenOrCreate, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            try
            {
                NativeMethods.SetReparsePoint(fileHandle, rawReparseData.Length, rawReparseData);
            }
            finally
            {
                fileHandle.Close();
            }
        }

        /// <summary>
        /// Opens the path without following the reparse point, reads the GUID reparse buffer,
        /// closes the handle, then returns the data and hands back tag and GUID through the out
        /// parameters.
        /// </summary>
        public static byte[] GetReparsePoint(string filename, out uint reparseTag, out Guid reparseGuid)
        {
            SafeFileHandle fileHandle = NativeMethods.CreateFile(filename, GENERIC_READ, FileShare.ReadWrite, IntPtr.Zero, FileMode.OpenOrCreate, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);

            NativeMethods.REPARSE_GUID_DATA_BUFFER reparseDataBuffer = NativeMethods.GetReparsePoint(fileHandle);
            fileHandle.Close();

            reparseTag = reparseDataBuffer.ReparseTag;
            reparseGuid = reparseDataBuffer.ReparseGuid;
            return reparseDataBuffer.ReparseBuffer;
        }

        /// <summary>
        /// Opens only an existing path (FileMode.Open) without following it and asks NativeMethods
        /// to remove the reparse point matching tag and GUID, closing the handle afterwards.
        /// </summary>
        public static void DeleteReparsePoint(string filename, uint reparseTag, Guid reparseGuid)
        {
            SafeFileHandle fileHandle = NativeMethods.CreateFile(filename, GENERIC_WRITE, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);

            NativeMethods.DeleteReparsePoint(fileHandle, reparseTag, reparseGuid);
            fileHandle.Close();
        }
        #endregion
    }
}
