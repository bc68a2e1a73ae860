using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    /// <summary>
    /// Directory node whose children may be filled in later by OnLoadNodes or LoadFiles.
    /// </summary>
    [DebuggerDisplay("Dirs={Directories.Count}, Files={Files.Count}, {Path}")]
    public sealed class DirectoryListing
    {
        /// <summary>
        /// Read timeout in seconds.
        /// </summary>
        private const int RETRY_TIMEOUT = 120;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly CancellationToken cancellationToken;

        public object Context { get; set; }

        public Dictionary<string, DirectoryListing> Directories; // key = name
        public Dictionary<string, FileEntry> Files; // key = name
        public string Id { get; set; }

        // Timestamps are always in UTC
        public DateTime Created;
        public DateTime LastModified;
        public DateTime LastAccessed;
        public DateTime LastChanged;
        private string path;

        /// <summary>
        ///     Optional. Specifies what section of an index this DirectoryListing belongs in.
        ///     Used when packing a mapped index in bits and piece to do full or incremental read/write of a files list.
        /// </summary>
        public long IndexOffset;

        public readonly Stopwatch ReadyOnLoadNodesTimeout = new Stopwatch();

        public WindowsDirectoryProperties WindowsProperties { get; set; }
        public UnixDirectoryProperties UnixProperties { get; set; }

        /// <summary>
        /// Setting it marks both parts; reading it is true only when both are loaded.
        /// </summary>
        public bool Loaded
        {
            get => DirsLoaded && FilesLoaded;
            set
            {
                FilesLoaded = value;
                DirsLoaded = value;
            }
        }

        public bool FilesLoaded { get; set; }
        public bool DirsLoaded { get; set; }
        public DirectoryType Type { get; set; }
        public IndexEntryType IndexEntryType { get; set; }

        /// <summary>
        ///     Postpones the expensive step of loading all the FileEntries, until they are needed.
        ///     Takes this DirectoryListing as a parameter.
        /// </summary>
        /// <example>
        ///     <code>LoadFiles = (dir) => LoadFileEntriesFromSomeSource(dir.Id, dir.Files);</code>
        /// </example>
        public Func<DirectoryListing, IEnumerable<FileEntry>> LoadFiles { get; set; }

        /// <summary>
        ///     Call this to give the directory nodes. This does not block.
        /// </summary>
        public Action<DirectoryListing> OnLoadNodes { get; set; }

        public bool HasSubDirectories
        {
            // Not very nice, but OK performance
            get => Directories != null && Directories.Count > 0;
        }

        public string Path
        {
            get => path;
            set
            {
                //Handle or renames or moves to our child elements
                if (path != value)
                {
                    // Children's paths are rewritten by replacing only the leading old prefix text.
                    foreach (var nameDirListingPair in Directories)
                    {
                        var subDir = nameDirListingPair.Value;
                        if (subDir.Path.StartsWith(path, StringComparison.Ordinal))
                        {
                            subDir.Path = value + subDir.Path.Substring(path.Length);
                        }
                    }

                    // Set after the children, since their update needs the old path.
                    path = value;
                }
            }
        }

        /// <summary>
        /// Reflects the total size of files in directory (not including contained directories) at loading time.
        /// </summary>
        public long Size { get; set; }

        public bool IsMount { get; set; }

        public DirectoryListing(string path, DateTime lastModified, CancellationToken? token, StringComparer stringComparer = null)
        {
            // Without a token, one is made that is never cancelled, so waits run until the
            // timeout.
            cancellationToken = token ?? new CancellationTokenSource().Token;
            this.path = path;
            LastModified = lastModified;
            LastAccessed = lastModified;
            Created = lastModified;

            // Set default windows directory properties - may be updated later
            WindowsProperties = new WindowsDirectoryProperties { Attributes = FileAttributes.Directory };
            UnixProperties = null;

            // File names always compare ordinally; directory names use the given comparer.
            Files = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
            Directories =
                new Dictionary<string, DirectoryListing>(stringComparer ?? StringComparer.Ordinal);
        }

        /// <summary>
        /// Waits until a loader is assigned. Returns true once OnLoadNodes is set, false if the
        /// requested parts are already loaded or this is a symbolic link, and throws after
        /// RETRY_TIMEOUT seconds.
        /// </summary>
        public bool ReadyOnLoadNodes(bool checkDirs, bool checkFiles)
        {
            // There is no point in checking files and directories for symbolic links, because these entries should not have a corresponding tree in the index
            if (IndexEntryType == IndexEntryType.SymLink)
            {
                return false;
            }

            //Start stopwatch
            ReadyOnLoadNodesTimeout.Restart();

            while (OnLoadNodes == null)
            {
                if ((!checkDirs || DirsLoaded) && (!checkFiles || FilesLoaded))
                {
                    return false;
                }

                if (ReadyOnLoadNodesTimeout.Elapsed.TotalSeconds > RETRY_TIMEOUT)
                {
                    logger.Debug("Node was not loaded. Retry attempt timed out at {0} seconds", RETRY_TIMEOUT);
                    throw new TimeoutException("Unable to load the node");
                }
                // Polls every 250 ms; a cancelled token ends the wait with an exception.
                cancellationToken.WaitHandle.WaitOne(250);
                cancellationToken.ThrowIfCancellationRequested();
            }
            return true;
        }

        public async Task EnsureLoadedAsync(bool checkDirs, bool checkFiles)
        {
            if ((!checkDirs || DirsLoaded) && (!checkFiles || FilesLoaded))
            {
                return;
            }
            if (!ReadyOnLoadNodes(checkDirs, checkFiles))
            {
                return;
            }

            // Copied to a local so a concurrent change to the property cannot make the call hit
            // null.
            var loadAction = OnLoadNodes;
            if (loadAction == null)
            {
                return;
            }

            {
                // Runs the loader on a long running scheduler so a slow load does not tie up a
                // pool thread.
                await LongRunningTaskScheduler.Factory.StartNew(() => loadAction(this), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public void EnsureLoadedBlocking(bool checkDirs, bool checkFiles)
        {
            // Blocks the caller; cancellation ends the wait but not the load already running.
            EnsureLoadedAsync(checkDirs, checkFiles).Wait(cancellationToken);
        }

        public DirectoryListing FindSubDirectoryListing(string subDirPath, bool canLoadIndex)
        {
            var directoryListing = this;
            // Separators at either end or doubled give no empty names, so "/a//b/" means a then b.
            var nameElements = subDirPath.Split(Storage.PathSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (var nameElement in nameElements)
            {
                // The loader runs synchronously here, unlike EnsureLoadedAsync.
                if (canLoadIndex && directoryListing != null && !directoryListing.Loaded && directoryListing.OnLoadNodes != null)
                {
                    directoryListing.OnLoadNodes(directoryListing);
                }

                DirectoryListing found;
                // Lookup uses the directory comparer given at construction.
                if (directoryListing != null && directoryListing.Directories.TryGetValue(nameElement, out found))
                {
                    directoryListing = found;
                }
                else
                {
                    return null;
                }
            }

            return directoryListing;
        }

        public FileInformation GetFileInformation(string name)
        {
            return new FileInformation
            {
                Name = name,
                Attributes = WindowsProperties.Attributes,
                LastWriteTimeUtc = LastModified,
                CreationTimeUtc = Created
            };
        }

        /// <summary>
        /// Utility class to find any files and directories rooted at this location.
        /// </summary>
        public IEnumerable<SelectedFileEntry> GetSelectedEntries(bool includeRoot, bool includeDirectories, bool recursive)
        {
            return GetSelectedEntries(includeRoot, includeDirectories, recursive, string.Empty);
        }

        /// <summary>
        /// Lazy: loading and recursion happen only as the caller enumerates.
        /// </summary>
        private IEnumerable<SelectedFileEntry> GetSelectedEntries(bool includeRoot, bool includeDirectories, bool recursive, string relativePath)
        {
            EnsureLoadedBlocking(true, true);

            // The root call has an empty path, so its entries get no leading separator.
            if (relativePath.Length > 0)
            {
                relativePath += System.IO.Path.DirectorySeparatorChar;
            }


            if (includeRoot)
            {
                //Include self
                var rootName = Path.GetFileNameAnyPlatform();
                var rootEntry = new FileEntry(rootName, this)
                {
                    LastModified = LastModified
                };
                var relativeFilepathIncludingFilename = relativePath + rootName;

                yield return new SelectedFileEntry
                {
                    RelativePath = relativeFilepathIncludingFilename,
                    Entry = rootEntry
                };

                // An empty root name, as for a path ending in a separator, adds no extra level.
                if (!rootName.IsNullOrEmpty())
                {
                    relativePath += rootName + System.IO.Path.DirectorySeparatorChar;
                }
            }

            if (includeDirectories)
            {
                foreach (var subDirectoryPair in Directories)
                {
                    //Yield children
                    var name = subDirectoryPair.Key;
                    var dir = subDirectoryPair.Value;

                    var subEntry = new FileEntry(name, dir)
                    {
                        LastModified = dir.LastModified
                    };

                    yield return new SelectedFileEntry
                    {
                        RelativePath = relativePath + name,
                        Entry = subEntry
                    };
                }
            }

            //only if any files
            foreach (var fileEntry in Files.Values)
            {
                yield return new SelectedFileEntry
                {
                    RelativePath = relativePath + fileEntry.Name,
                    Entry = fileEntry
                };
            }


            //Recurse children
            if (!recursive)
            {
                yield break;
            }

            foreach (var subDirectoryListingPair in Directories)
            {
                var subDirName = subDirectoryListingPair.Key;
                var subDir = subDirectoryListingPair.Value;

                // Sub-listings never include their own root, since this level already yielded them
                // as directories when includeDirectories is set.
                foreach (var subentry in subDir.GetSelectedEntries(false, includeDirectories, true, relativePath + subDirName))
                {
                    yield return subentry;
                }
            }
        }

        /// <summary>
        /// Utility class to find the list of restorable items in a given index. (i.e. includes the root as the first child, so items can be restored at the top level
        /// </summary>
        public IEnumerable<DirectorySelection> GetSelection(bool includeRoot = true)
        {
            EnsureLoadedBlocking(true, true);

            if (includeRoot)
            {
                // Yields only this listing; its children are not listed here.
                yield return (new DirectorySelection(path.GetFileNameAnyPlatform(), new DirectoryMetaData(WindowsProperties.SecurityDescriptor, WindowsProperties.ReparsePointData), this, cancellationToken));
            }
            else
            {
                EnsureLoadedBlocking(true, true);

                foreach (var nameDirEntryPair in Directories)
                {
                    // Each child gets its own security descriptor and reparse data; a child with Unix
                    // properties has none.
                    yield return (new DirectorySelection(nameDirEntryPair.Key, new DirectoryMetaData(nameDirEntryPair.Value.WindowsProperties?.SecurityDescriptor, nameDirEntryPair.Value.WindowsProperties?.ReparsePointData), nameDirEntryPair.Value, cancellationToken));
                }

                if ((Files != null) && (Files.Count > 0))
                {
                    // All loose files go into one selection with an empty name and no metadata.
                    yield return (new DirectorySelection(string.Empty, null, Files, cancellationToken));
                }
            }
        }
    }
}
