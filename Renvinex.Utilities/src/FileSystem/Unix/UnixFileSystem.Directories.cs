using System;
using System.Collections.Generic;
using System.IO;

namespace Renvinex.Utilities.FileSystem.Unix
{
    public sealed partial class UnixFileSystem
    {
        public override IEnumerable<FileInformation> GetEntries(string directory, ReturnDirectories returnDirectories = ReturnDirectories.Never,
            SearchOption option = SearchOption.TopDirectoryOnly, Func<FileInformation, bool> predicate = null)
        {
            // A missing directory, or a path to a file, yields nothing instead of throwing.
            if (!DirectoryExists(directory))
            {
                yield break;
            }

            // Subdirectories are listed when they are returned or have to be recursed into.
            if (returnDirectories != ReturnDirectories.Never || option == SearchOption.AllDirectories)
            {
                IEnumerable<string> subDirectories = Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly);

                foreach (string dir in subDirectories)
                {
                    // As on Windows, a directory rejected by the predicate is neither yielded nor
                    // descended into.
                    if (predicate != null && !predicate(GetEntry(dir)))
                    {
                        continue;
                    }

                    if (returnDirectories == ReturnDirectories.BeforeChildren || returnDirectories == ReturnDirectories.Only)
                    {
                        // BeforeChildren and Only yield each directory before its contents;
                        // AfterChildren yields it after.
                        yield return GetEntry(dir);
                    }

                    if (option == SearchOption.AllDirectories)
                    {
                        // Recursion is depth first and lazy, so the tree is read as the caller
                        // enumerates.
                        foreach (FileInformation subDir in GetEntries(dir, returnDirectories, option, predicate))
                        {
                            yield return subDir;
                        }
                    }

                    if (returnDirectories == ReturnDirectories.AfterChildren)
                    {
                        yield return GetEntry(dir);
                    }
                }
            }

            // Files in a directory come after all its subdirectories and their contents.
            if (returnDirectories != ReturnDirectories.Only)
            {
                IEnumerable<string> files = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly);

                foreach (string f in files)
                {
                    // GetEntry returns null for a file deleted after it was listed, so callers may
                    // get null items.
                    FileInformation file = GetEntry(f);
                    if (predicate == null || predicate(file))
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the canonical full path for a given path.
        /// </summary>
        /// <param name="path">The path to transform. It can be either relative, (e.g. /foo/../bar) or already done (/bar).</param>
        /// <returns>The full path for the given path.</returns>
        public override string GetFullPath(string path)
        {
            if (path == null)
            {
                // Null maps to null rather than the exception Path.GetFullPath would throw.
                return default;
            }

            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Creates a directory, if it doesn't exist.
        /// </summary>
        /// <param name="path">Where is created. Directories are created recursively, if needed.</param>
        public override void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Gets information about the specified drive.
        /// </summary>
        /// <param name="drive">A drive (i.e., C:\).</param>
        /// <returns>An object containing information about the drive.</returns>
        public override SPDriveInfo GetDriveInfo(string drive)
        {
            return new SPDriveInfo(new DriveInfo(drive));
        }
    }
}
