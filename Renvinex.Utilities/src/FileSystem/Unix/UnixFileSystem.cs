using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.FileSystem.Unix
{
    /// <summary>
    /// A Unix file system.
    /// </summary>
    public sealed partial class UnixFileSystem : CommonFileSystem
    {
        /// <summary>
        /// Get the <see cref="IEqualityComparer{T}"/> for this file system.
        /// </summary>
        /// <returns>The <see cref="IEqualityComparer{T}"/> for this file system.</returns>
        public override StringComparer GetComparer() => StringComparer.Ordinal;

        /// <summary>
        /// Get the <see cref="StringComparison"/> for this file system.
        /// </summary>
        /// <returns>The <see cref="StringComparison"/> for this file system.</returns>
        public override StringComparison GetComparison() => StringComparison.Ordinal;

        /// <summary>
        /// Set the end-of-file position for the specified file handle.
        /// </summary>
        /// <param name="fileHandle">File handle.</param>
        /// <param name="endOfFile">The new end of file position.</param>
        /// <remarks><para>The stream must be opened with write permissions.</para></remarks>
        public override void SetEndOfFile(SafeFileHandle fileHandle, long endOfFile)
        {
            CheckSyscall(Mono.Unix.Native.Syscall.ftruncate(fileHandle.DangerousGetHandle().ToInt32(), endOfFile));
        }

        /// <summary>
        /// Set the last write time for the specified file.
        /// </summary>
        /// <param name="fileHandle">File handle.</param>
        /// <param name="lastWriteTimeUtc">The new last write time.</param>
        public override void SetLastWriteTimeUtc(SafeFileHandle fileHandle, DateTime lastWriteTimeUtc)
        {
            Mono.Unix.Native.Timespec ToTimespec(DateTime time)
            {
                switch (time.Kind)
                {
                    case DateTimeKind.Unspecified:
                        throw new ArgumentException("DateTimeKind.Unspecified is not supported. Use Local or UTC times.", nameof(time));
                    case DateTimeKind.Local:
                        // futimens expects seconds since the Unix epoch in UTC, so local times are
                        // converted first.
                        time = time.ToUniversalTime();
                        break;
                }

                // Negative for times before the epoch; the seconds and nanoseconds then both come
                // out negative.
                TimeSpan epochTimeSpan = time - Mono.Unix.Native.NativeConvert.UnixEpoch;

                // Ticks are 100 ns units, so the sub-second ticks times 100 give nanoseconds: 1.5
                // s is 15,000,000 ticks, giving tv_sec 1 and tv_nsec 500,000,000.
                return new Mono.Unix.Native.Timespec
                {
                    tv_sec = (long)epochTimeSpan.TotalSeconds,
                    tv_nsec = (epochTimeSpan.Ticks % TimeSpan.TicksPerSecond) * 100L
                };
            }

            // UTIME_OMIT leaves the access time unchanged; tv_sec is ignored when it is set.
            Mono.Unix.Native.Timespec omit = new Mono.Unix.Native.Timespec
            {
                tv_sec = 0,
                tv_nsec = Mono.Unix.Native.Syscall.UTIME_OMIT
            };

            // The array order is access time then modification time, so only the last write time
            // changes.
            CheckSyscall(Mono.Unix.Native.Syscall.futimens(fileHandle.DangerousGetHandle().ToInt32(), new Mono.Unix.Native.Timespec[]
            {
                omit, ToTimespec(lastWriteTimeUtc)
            }));
        }

        /// <summary>
        /// Try to rename the specified open file.
        /// </summary>
        /// <param name="fileHandle">File handle.</param>
        /// <param name="oldPath">The existing path.</param>
        /// <param name="newPath">The new path.</param>
        /// <param name="replaceIfExists">Whether an existing file should be replaced when renaming.</param>
        public override void RenameOpenFile(SafeFileHandle fileHandle, string oldPath, string newPath, bool replaceIfExists = false)
        {
            // rename replaces an existing target, so an existing target is refused first unless
            // replaceIfExists is set; the open handle stays valid after the path changes.
            if (!replaceIfExists && Exists(newPath))
            {
                throw new IOException($"The file '{newPath}' already exists.");
            }

            CheckSyscall(Mono.Unix.Native.Stdlib.rename(oldPath, newPath));
        }

        /// <summary>
        /// Delete the specified open file when it is closed.
        /// </summary>
        /// <param name="fileHandle">File handle.</param>
        /// <param name="filePath">File path.</param>
        public override void DeleteOpenFileOnClose(SafeFileHandle fileHandle, string filePath)
        {
            // unlink removes the name right away; the data stays reachable through open
            // descriptors until the last one is closed.
            CheckSyscall(Mono.Unix.Native.Syscall.unlink(filePath));
        }

        /// <summary>
        /// Retrieves information for the specified path.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <returns>The information about the path; or <see langword="null" />.</returns>
        /// <remarks><para>Returns <see langword="null" /> when the path doesn't exist.</para></remarks>
        public override FileInformation GetEntry(string path)
        {
            bool IsReadOnly(Mono.Unix.Native.Stat stat)
            {
                Mono.Unix.Native.FilePermissions readPermission, writePermission;

                // Only the first matching class counts, as in the kernel check: an owner without
                // write permission is read-only even if the group may write.
                if (stat.st_uid == Mono.Unix.Native.Syscall.geteuid())
                {
                    // File is owned by this user
                    readPermission = Mono.Unix.Native.FilePermissions.S_IRUSR;
                    writePermission = Mono.Unix.Native.FilePermissions.S_IWUSR;
                }
                else if (stat.st_gid == Mono.Unix.Native.Syscall.getegid())
                {
                    // File is owned by this user's group
                    readPermission = Mono.Unix.Native.FilePermissions.S_IRGRP;
                    writePermission = Mono.Unix.Native.FilePermissions.S_IWGRP;
                }
                else
                {
                    // All other users
                    readPermission = Mono.Unix.Native.FilePermissions.S_IROTH;
                    writePermission = Mono.Unix.Native.FilePermissions.S_IWOTH;
                }

                // A file this user cannot read is not reported read-only, even when it is also not
                // writable.
                return (stat.st_mode & readPermission) != 0 && (stat.st_mode & writePermission) == 0;
            }

            if (string.IsNullOrEmpty(path))
            {
                return default;
            }

            if (!TryGetStat(path, out Mono.Unix.Native.Stat stat))
            {
                return default;
            }

            // Unix stat gives no creation time, so the modification time is used for both creation
            // and last write. The nanoseconds are added as ticks: the two-argument NativeConvert.ToDateTime
            // adds them as milliseconds/1000, which puts the time minutes into the future.
            DateTime lastWriteTimeUtc = Mono.Unix.Native.NativeConvert.ToDateTime(stat.st_mtime).AddTicks(stat.st_mtime_nsec / 100).ToUniversalTime();

            bool isDirectory = IsFileType(stat.st_mode, Mono.Unix.Native.FilePermissions.S_IFDIR);

            FileAttributes attributes = default;

            if (IsReadOnly(stat))
            {
                attributes |= FileAttributes.ReadOnly;
            }

            // Since stat follows links, the type here is the target's, so this branch is not
            // reached for a link path.
            if (IsFileType(stat.st_mode, Mono.Unix.Native.FilePermissions.S_IFLNK))
            {
                attributes |= FileAttributes.ReparsePoint;
            }

            if (isDirectory)
            {
                attributes |= FileAttributes.Directory;
            }

            string fileName = Path.GetFileName(path);
            // Dot-prefixed names are hidden by Unix convention.
            if (fileName.Length > 0 && fileName[0] == '.')
            {
                attributes |= FileAttributes.Hidden;
            }

            FileInformation info = new FileInformation
            {
                ParentFolder = path.GetParentDir(),
                Name = Path.GetFileName(path),
                Attributes = attributes == default ? FileAttributes.Normal : attributes,
                CreationTimeUtc = lastWriteTimeUtc,
                LastWriteTimeUtc = lastWriteTimeUtc
            };

            // Size is only set for non-directories; a directory's st_size is left out.
            if (!isDirectory)
            {
                info.Size = stat.st_size;
            }

            return info;
        }

        /// <summary>
        /// Determines whether the given path refers to an existing file or directory.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><see langword="true" /> if <paramref name="path" /> refers to an existing
        /// file or directory on disk, <see langword="false" /> otherwise.</returns>
        public override bool Exists(string path) => TryGetStat(path, out _);

        /// <summary>
        /// Determines whether the given path refers to an existing file.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><see langword="true" /> if <paramref name="path" /> refers to an existing
        /// file on disk, <see langword="false" /> otherwise.</returns>
        public override bool FileExists(string path) =>
            TryGetStat(path, out Mono.Unix.Native.Stat stat)
            && !IsFileType(stat.st_mode, Mono.Unix.Native.FilePermissions.S_IFDIR)
            && !IsFileType(stat.st_mode, Mono.Unix.Native.FilePermissions.S_IFLNK);

        /// <summary>
        /// Determines whether the given path refers to an existing directory.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><see langword="true" /> if <paramref name="path" /> refers to an existing
        /// directory on disk, <see langword="false" /> otherwise.</returns>
        public override bool DirectoryExists(string path) =>
            TryGetStat(path, out Mono.Unix.Native.Stat stat)
            && IsFileType(stat.st_mode, Mono.Unix.Native.FilePermissions.S_IFDIR);

        /// <summary>
        /// Create a new hard link.
        /// </summary>
        /// <param name="existingFilePath">File path of an existing file.</param>
        /// <param name="newFilePath">File path for the new link.</param>
        /// <returns><see langword="true" /> if the link has been created, otherwise <see langword="false" />.</returns>
        public override bool CreateHardLink(string existingFilePath, string newFilePath)
        {
            // As on Windows, a missing folder of the link is created and the link tried once more.
            if (Mono.Unix.Native.Syscall.link(existingFilePath, newFilePath) == 0)
                return true;
            if (Mono.Unix.Native.Stdlib.GetLastError() != Mono.Unix.Native.Errno.ENOENT || !FileExists(existingFilePath))
                return false;
            CreateDirectory(newFilePath.GetParentDir());
            return Mono.Unix.Native.Syscall.link(existingFilePath, newFilePath) == 0;
        }

        /// <summary>
        /// Gets the reference count of hard links for the specified file.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        /// <returns>The number of hard link references to the specified file; or <c>0</c> if an error occurred.</returns>
        public override uint GetHardLinkRefCount(string path)
        {
            // A missing path returns 0, which no existing file can have, so callers can tell
            // errors apart.
            if (!TryGetStat(path, out Mono.Unix.Native.Stat stat))
            {
                return 0;
            }

            // The cast truncates counts above uint.MaxValue.
            return (uint)stat.st_nlink;
        }

        /// <summary>
        /// Gets the reference count of hard links for the specified file.
        /// </summary>
        /// <param name="fileStream">File stream of the file.</param>
        /// <returns>The number of hard link references to the specified file; or <c>0</c> if an error occurred.</returns>
        public override uint GetHardLinkRefCount(FileStream fileStream)
        {
            if (!TryGetStat(fileStream.GetHandleSafely(), out Mono.Unix.Native.Stat stat))
            {
                return 0;
            }

            return (uint)stat.st_nlink;
        }

        /// <summary>
        /// Get the unique volume identifier for the file specified by its path.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        /// <returns>The unique volume identifier; or zero if an error occurred.</returns>
        public override ulong GetUniqueVolumeId(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (!TryGetStat(path, out Mono.Unix.Native.Stat stat))
            {
                return 0;
            }

            // The inode number is returned, so the value identifies the file within its device.
            return stat.st_ino;
        }

        /// <summary>
        /// Get the unique volume identifier for the file specified by its file handle.
        /// </summary>
        /// <param name="fileHandle">File handle.</param>
        /// <returns>The unique volume identifier; or zero if an error occurred.</returns>
        public override ulong GetUniqueVolumeId(SafeFileHandle fileHandle)
        {
            if (fileHandle == null)
            {
                throw new ArgumentNullException(nameof(fileHandle));
            }

            // TryGetStat throws for an invalid handle; null is checked first so it gets an
            // ArgumentNullException instead.
            if (!TryGetStat(fileHandle, out Mono.Unix.Native.Stat stat))
            {
                return 0;
            }

            return stat.st_ino;
        }
    }
}
