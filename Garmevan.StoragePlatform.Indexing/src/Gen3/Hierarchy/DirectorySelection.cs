/*
 * Represents a directory as a tree of selections whose children and files can be filled lazily
 * from a DirectoryListing. The first two constructors build an already loaded node that holds only
 * files, while the third keeps a listing and defers loading until Directories or Files is first
 * read. LoadNodes then forces the listing to load and wraps each child listing in a new deferred
 * DirectorySelection, so the tree expands one level per access. RemoveFromParent prunes children
 * and fires the parent's OnCompleted when none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class DirectorySelection : IDirectorySelection
    {
        /// <summary>
        /// Stays null for nodes built by the first two constructors, since they never call
        /// LoadNodes; HasSubDirectories guards against that.
        /// </summary>
        private Dictionary<string, IDirectorySelection> directories;
        private readonly Dictionary<string, FileEntry> files;
        private readonly object lockLoaded = new object();
        private bool loaded;
        private readonly CancellationToken cancellationToken;
        private readonly DirectoryListing listingToLoad; //The original node that is loaded in a lazy mechanism

        public Action OnCompleted { get; set; }

        public string Path { get; }

        public DirectoryMetaData MetaData { get; }

        public Dictionary<string, IDirectorySelection> Directories
        {
            // This is a double-checked lock: the unlocked test skips locking once the node is
            // loaded, and the second test inside the lock stops two threads from loading it twice.
            get
            {
                if (!loaded)
                {
                    lock (lockLoaded)
                    {
                        if (!loaded)
                        {
                            LoadNodes();
                            loaded = true;
                        }
                    }
                }
                return directories;
            }
        }

        public Dictionary<string, FileEntry> Files {
            get
            {
                if (!loaded)
                {
                    lock (lockLoaded)
                    {
                        if (!loaded)
                        {
                            LoadNodes();
                            loaded = true;
                        }
                    }
                }
                return files;
            }
        }

        public bool HasSubDirectories => Directories != null && Directories.Count > 0;

        public FileId UniqueId { get; set; }

        public bool IsCreated => UniqueId.Id != 0;

        public bool IsStubbed { get; set; }

        public string MountPointId => listingToLoad?.Id;

        public long? IndexOffset => listingToLoad?.IndexOffset;

        public bool IsFailed { get; set; }

        public DirectorySelection(string path, DirectoryMetaData metaData, CancellationToken? token)
        {
            // Without a token, a fresh source is created and not kept, so nothing here can cancel
            // the token.
            cancellationToken = token ?? new CancellationTokenSource().Token;
            Path = path;
            MetaData = metaData;
            files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            loaded = true;
        }

        public DirectorySelection(string path, DirectoryMetaData metaData, Dictionary<string, FileEntry> filesToCopy, CancellationToken? token)
        {
            cancellationToken = token ?? new CancellationTokenSource().Token;
            Path = path;
            MetaData = metaData;
            // Copies into a new case-insensitive dictionary, so keys that differ only in case make
            // ToDictionary throw.
            files = filesToCopy.Select(file => file).ToDictionary(file => file.Key, file => file.Value, StringComparer.OrdinalIgnoreCase);
            loaded = true;
        }

        public DirectorySelection(string path, DirectoryMetaData metaData, DirectoryListing directoryListing, CancellationToken? token)
        {
            cancellationToken = token ?? new CancellationTokenSource().Token;
            Path = path;
            MetaData = metaData;
            listingToLoad = directoryListing;
            files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        }

        public static void RemoveFromParent(IDirectorySelection parent, string name)
        {
            if (parent == null)
                return;

            parent.Directories.Remove(name);

            // Fires whenever the parent has no child directories left after the removal, even if
            // name was not present.
            if (parent.Directories.Count == 0)
                parent.OnCompleted?.Invoke();
        }

        private void LoadNodes()
        {
            if (listingToLoad == null)
                return;

            listingToLoad.EnsureLoadedBlocking(true, true);

            directories = new Dictionary<string, IDirectorySelection>(StringComparer.OrdinalIgnoreCase);

            // Each child path is this path, the platform separator and the child's name; the
            // children share this token and load lazily themselves.
            var directoryPath = Path + System.IO.Path.DirectorySeparatorChar;
            foreach (var directory in listingToLoad.Directories)
            {
                var childDirectoryMetaData = new DirectoryMetaData(
                directory.Value.WindowsProperties.SecurityDescriptor, directory.Value.WindowsProperties.ReparsePointData);
                directories[directory.Key] = new DirectorySelection(directoryPath + directory.Key, childDirectoryMetaData, directory.Value, cancellationToken);
            }

            foreach (var file in listingToLoad.Files)
            {
                // Files are copied into the existing dictionary, overwriting entries with the same
                // name.
                files[file.Key] = file.Value;
            }
        }
    }
}
