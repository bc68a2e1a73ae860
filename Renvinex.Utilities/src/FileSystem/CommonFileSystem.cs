#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using NLog;

using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Strings;

using Resources = Renvinex.Utilities.Properties.Resources;

#endregion Namespaces

namespace Renvinex.Utilities.FileSystem
{
    /// <summary>
    /// Base for platform file systems; the abstract members are supplied per platform, while
    /// deletes, moves and attribute handling here share retry and read-only logic.
    /// </summary>
    public abstract class CommonFileSystem : IFileHandleFactory
    {
        #region Fields

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion Fields

        public abstract IEnumerable<FileInformation> GetEntries(
            string directory,
            ReturnDirectories returnDirectories = ReturnDirectories.Never,
            SearchOption searchOption = SearchOption.TopDirectoryOnly,
            Func<FileInformation, bool> filter = null);

        public abstract FileInformation GetEntry(string path);

        /// <summary>Opens a file for reading, sharing it as asked.</summary>
        public FileStream ReadFile(string path, FileShare share = FileShare.Read)
        {
            return OpenFile(path, FileMode.Open, FileAccess.Read, share, FileOptions.SequentialScan, false, 65536);
        }

        public abstract bool Exists(string path);

        public abstract bool DirectoryExists(string path);

        public abstract bool FileExists(string path);

        public abstract string GetFullPath(string path);

        public abstract void CreateDirectory(string path);

        /// <summary>
        /// Returns null for a null or empty path, and also when GetEntry yields no entry, so
        /// callers cannot tell a missing file from a bad path.
        /// </summary>
        public virtual FileAttributes? GetFileAttributes(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }

            FileInformation fInfo = GetEntry(path);

            return fInfo?.Attributes;
        }

        public virtual void SetFileAttributes(string path, FileAttributes attributes)
        {
            File.SetAttributes(path, attributes);
        }

        public virtual string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }

        /// <summary>
        /// Moves a file, creating the target folder or displacing an existing target when the plain
        /// move fails.
        /// </summary>
        public virtual void MoveFileAndReplaceTarget(
            string sourcePath,
            string targetPath,
            bool copyAllowed = true)
        {
            try
            {
                File.Move(sourcePath, targetPath);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing target folder is created and the move is tried once more; a second
                // failure propagates.
                CreateDirectory(Formatting.GetParentDir(targetPath));
                File.Move(sourcePath, targetPath);
            }
            catch (FileNotFoundException)
            {
                // A missing source is rethrown here so the broader IOException handler below never
                // treats it as a target clash.
                throw;
            }
            catch (IOException)
            {
                if (File.Exists(targetPath))
                {
                    // The old target is first renamed to a unique name so the source can take its
                    // place, and is deleted only after the move succeeds; if that move fails, the
                    // old file stays under the temporary name.
                    string tempTargetPath = $"{targetPath}.{Guid.NewGuid()}.old";
                    File.Move(targetPath, tempTargetPath);
                    File.Move(sourcePath, targetPath);
                    File.Delete(tempTargetPath);
                }
                else
                {
                    throw;
                }
            }
        }

        public abstract bool CreateHardLink(string existingFilePath, string newFilePath);

        public abstract int GetDeviceIoBlockSize(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string path);

        public abstract uint GetHardLinkRefCount(string path);

        public abstract uint GetHardLinkRefCount(FileStream fileStream);

        public abstract ulong GetUniqueVolumeId(string path);

        public abstract ulong GetUniqueVolumeId(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle);

        public abstract SPDriveInfo GetDriveInfo(string drive);

		/// <summary>
		/// Deletes only files directly in the directory that match the mask; subfolders are not
		/// searched.
		/// </summary>
		public void DeleteFiles(string directory, string fileMask)
		{
			foreach (string filePath in Directory.GetFiles(directory, fileMask))
			{
				DeleteFile(filePath);
			}
		}

        /// <summary>
        /// Returns true when the file is gone or never existed, and also when deletes are disabled;
        /// returns false only when ignoreAllErrors swallows a failure.
        /// </summary>
        public virtual bool DeleteFile(string path, bool ignoreAllErrors = false)
        {
            try
            {
                Logger.Trace(Resources.Deleting_x, path);

                // With deletes disabled nothing is removed, but success is still reported so
                // callers proceed as normal.
                if (Storage.DeletesDisabled)
                {
                    return true;
                }

                try
                {
                    File.Delete(path);
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A general IOException or access-denied error is assumed to come from a read-only
                    // attribute, so the attribute is cleared and the delete is tried once more.
                    try
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (FileNotFoundException)
                    {
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                Logger.Debug(ex, message);

                if (!ignoreAllErrors)
                {
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        ///     Deletes the specified directory.
        /// </summary>
        /// <param name="path">
        ///     The path to the directory.
        /// </param>
        public void DeleteDirectory(object path)
        {
            this.DeleteDirectory((string)path, null);
        }

        /// <summary>
        /// Empties the tree entry by entry first, so read-only files and folders get their own
        /// retry before the final recursive delete.
        /// </summary>
        public virtual void DeleteDirectory(string path, int? sleepTime = null)
        {
            if (path.IsNullOrEmpty())
            {
                return;
            }

            DeleteDirectoryContents(path, sleepTime);

            try
            {
                Logger.Trace(Resources.Deleting_x, path);
                RemoveDirectory(path, true);
            }
            catch (IOException)
            {
                // Try again in case there was a file lump. If we can access the directory, it means we still have control of it.
                if (DirectoryExists(path))
                {
                    // The pause gives other handles time to close before the single retry; a
                    // failure on the retry propagates.
                    Thread.Sleep(500);
                    Logger.Trace($"{Resources.Deleting_x} (Second attempt)", path);
                    File.SetAttributes(path, FileAttributes.Normal);
                    RemoveDirectory(path, true);
                }
            }
        }

        public virtual void RemoveDirectory(string path, bool ignoreErrorIfNotFound = false)
        {
            try
            {
                Logger.Trace(Resources.Deleting_x, path);
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException)
            {
                if (!ignoreErrorIfNotFound)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Children come before their parent folder, so each folder is already empty when its turn
        /// to be deleted comes.
        /// </summary>
        public virtual void DeleteDirectoryContents(string path, int? sleepTime = null)
        {
            IEnumerable<FileInformation> entries = this.GetEntries(
                path,
                ReturnDirectories.AfterChildren,
                SearchOption.AllDirectories);

            foreach (FileInformation entry in entries)
            {
                string entryPath = entry.FullPath;

                if (entry.IsDirectory)
                {
                    try
                    {
                        Directory.Delete(entryPath);
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (IOException)
                    {
                        //
                        // Assume read-only attributes and try again
                        // This is required to delete git repos.
                        //
                        if (this.Exists(entryPath))
                        {
                            // Clearing the attributes removes the read-only flag that blocks the
                            // delete; the folder is retried only if it still exists.
                            File.SetAttributes(entryPath, FileAttributes.Normal);
                            Directory.Delete(entryPath);
                        }
                    }
                }
                else
                {
                    try
                    {
                        Storage.DeleteFile(entryPath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Files that cannot be accessed are skipped silently, which can leave
                        // their folder non-empty.
                        continue;
                    }

                    // The optional delay applies only after a file is deleted, not after a folder.
                    if (sleepTime.HasValue)
                    {
                        Thread.Sleep(sleepTime.Value);
                    }
                }
            }
        }

        /// <summary>
        ///     Deletes all empty directories beneath the directory specified by the path, excluding the directory specified by
        ///     the path provided.
        /// </summary>
        /// <param name="path">
        ///     The path to the directory.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="path" /> is <see langword="null" />.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     <paramref name="path" /> is an empty string, contains only white space, or contains one or more invalid
        ///     characters -or- <paramref name="path" /> refers to a non-file device, such as "con:", "com1:", "lpt1:",
        ///     etc. in an NTFS environment.
        /// </exception>
        /// <exception cref="NotSupportedException">
        ///     <paramref name="path" /> is in a non-NTFS environment.
        /// </exception>
        public void DeleteEmptyDirectories(string path)
        {
            this.DeleteEmptyDirectories(path, true);
        }

        /// <summary>
        ///     Deletes all empty directories beneath the directory specified by the path, and optionally, itself.
        /// </summary>
        /// <param name="path">
        ///     The path to the directory.
        /// </param>
        /// <param name="childrenOnly">
        ///     Whether to leave the directory specified by the <paramref name="path" /> provided in place.
        /// </param>
        /// <returns>
        ///     The number of directories deleted. 
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="path" /> is <see langword="null" />.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     <paramref name="path" /> is an empty string, contains only white space, or contains one or more invalid
        ///     characters -or- <paramref name="path" /> refers to a non-file device, such as "con:", "com1:", "lpt1:",
        ///     etc. in an NTFS environment.
        /// </exception>
        /// <exception cref="NotSupportedException">
        ///     <paramref name="path" /> is in a non-NTFS environment.
        /// </exception>
        public int DeleteEmptyDirectories(string path, bool childrenOnly)
        {
            // Works depth first, so a folder whose only contents were empty folders becomes empty
            // itself and is removed in the same pass.
            int count = this.GetEntries(path, ReturnDirectories.Only)
                               .Sum(entry => this.DeleteEmptyDirectories(entry.FullPath, false));

            if (!childrenOnly)
            {
                if (DeleteDirectoryIfEmpty(path))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Attempts to delete the specified directory if it is empty.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <returns><see langword="true" /> if the directory was empty, and has been deleted.</returns>
        public static bool DeleteDirectoryIfEmpty(string path)
        {
            try
            {
                // The non-recursive Directory.Delete fails on a folder that is not empty, and that
                // failure is reported as false rather than thrown.
                Directory.Delete(path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public abstract Microsoft.Win32.SafeHandles.SafeFileHandle GetFileHandle(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            FileOptions fileOptions,
            bool allowBuffering);

        public abstract FileStream OpenFileWithId(string path, long uniqueId, FileAccess access, FileShare share, bool disableCache, int bufferSize);

        public abstract FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options = FileOptions.None, bool disableCache = false, int bufferSize = 4096);

        public abstract string GetLongPath(string path);

        public abstract StringComparer GetComparer();

        public abstract StringComparison GetComparison();

        public abstract void SetEndOfFile(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, long endOfFile);

        //
        // SetFileDate cannot be used because it could result in unknown files being
        // created if the file has been deleted since it was opened, and does not
        // guarantee identical date/time details between the files relative to each other.
        //
        public abstract void SetLastWriteTimeUtc(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, DateTime lastWriteTimeUtc);

        public abstract void RenameOpenFile(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, string oldPath, string newPath, bool overwrite = false);

        /// <summary>
        ///     Marks the file in the open file handle to be deleted when the last handle to the file is closed, given all
        ///     existing (otherwise successful) operations on the file handle complete, including I/O operations.  If the file
        ///     is a file link, only the link is removed.  If the file is readonly, or is memory-mapped, the delete will fail.
        /// </summary>
        /// <remarks>
        ///     The semantics of delete-on-close mean that the file may or may not be deleted when the function successfully
        ///     ends.
        /// </remarks>
        /// <param name="fileHandle"></param>
        /// <param name="filePath"></param>
        public abstract void DeleteOpenFileOnClose(Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, string filePath);
    }
}
