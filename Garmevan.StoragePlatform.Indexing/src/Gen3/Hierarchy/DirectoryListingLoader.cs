/*
 * Builds a lazily loaded DirectoryListing tree for a backup from its mount table and index stream.
 * LoadMountPoints or LoadMetaMountPoint prepares the top of the tree, creating implicit parent
 * directories and attaching LoadMountPointDirectories as the load handler of each mount-point
 * node. That handler reads the node's index stream once, turning ListingStart/ListingEnd brackets
 * into nested listings and wiring each directory's file loaders, which later re-read the same
 * stream from the recorded offset. The loadEverything and loadSync flags decide whether attributes
 * and links are read, and whether files are built during the directory pass or on demand. Reads of
 * one stream are serialized by locking the stream object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Strings;
using NLog;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class DirectoryListingLoader : IDirectoryListingLoader
    {
        private readonly IBackupLayoutProvider backupLayoutProvider;
        private readonly IIndexStreamProvider indexStreamProvider;
        private readonly CancellationToken cancellationToken;
        private readonly Logger logger;
        /// <summary>
        /// When true, directories get Windows or Unix properties from the index, and link entries
        /// are turned into files or directories.
        /// </summary>
        private readonly bool loadEverything;
        /// <summary>
        /// When true, file entries are built while directories are read and FilesLoaded is set at
        /// once; when false, files are read per directory on demand through OnLoadNodes.
        /// </summary>
        private readonly bool loadSync;
        /// <summary>
        /// When true, path pieces have invalid file-name characters replaced with '_', and the
        /// first piece is appended to the parent path instead of starting a new one.
        /// </summary>
        private readonly bool changeMountPointPaths;

        /// <summary>
        /// Uses one flag for both loadEverything and loadSync and keeps the default of sanitizing
        /// mount-point paths.
        /// </summary>
        public DirectoryListingLoader(IBackupLayoutProvider backupLayoutProvider, IIndexStreamProvider indexStreamProvider,
            CancellationToken cancellationToken, Logger logger, bool loadEverythingSync)
            : this(backupLayoutProvider, indexStreamProvider, cancellationToken, logger, loadEverythingSync, loadEverythingSync)
        {
        }

        public DirectoryListingLoader(IBackupLayoutProvider backupLayoutProvider, IIndexStreamProvider indexStreamProvider,
            CancellationToken cancellationToken, Logger logger, bool loadEverything, bool loadSync, bool changeMountPointPaths = true)
        {
            this.backupLayoutProvider = backupLayoutProvider;
            this.cancellationToken = cancellationToken;
            this.logger = logger;
            this.loadEverything = loadEverything;
            this.loadSync = loadSync;
            this.indexStreamProvider = indexStreamProvider;
            this.changeMountPointPaths = changeMountPointPaths;
        }

        public void LoadMountPoints(DirectoryListing listing)
        {
            var info = (IBackupSummaryInfo)listing.Context;
            if (info == null) //A listing that's not associated with any backup (e.g. the faux root)
            {
                listing.Loaded = true;
                return;
            }

            // Locking on the backup info together with the DirsLoaded check makes concurrent
            // callers for the same info build the mount tree once; a second caller waits and then
            // returns early.
            lock (info)
            {
                if (listing.DirsLoaded)
                    return;

                var backupLayout = backupLayoutProvider.GetBackupLayout(info.Date);

                listing.Created = info.Date.ToLocalTime();
                listing.LastModified = listing.Created;

                foreach (var mountpoint in backupLayout.MountTable)
                {
                    // The mount-table entry is modified in place, and only its first path element
                    // is patched.
                    if (mountpoint.PathElements != null && mountpoint.PathElements.Length > 0 && string.IsNullOrEmpty(mountpoint.PathElements[0]))
                        mountpoint.PathElements[0] = "_"; //root disk missing a drive letter

                    // Meta mount points are left out here because LoadMetaMountPoint exposes that
                    // one on its own listing; any other type is skipped as well.
                    if(mountpoint.MountType == MountType.Regular || mountpoint.MountType == MountType.Relative)
                        LoadMountPoint(listing, mountpoint, info);
                }

                listing.DirsLoaded = true;
            }
        }

        /// <summary>
        /// Adds one mount point under listing by walking its path pieces, reusing directories that
        /// already exist and creating implicit ones for the rest. The last newly created directory
        /// becomes the mount-point node that loads its contents on demand. If every piece already
        /// exists, no node is configured and only the size is added.
        /// </summary>
        public void LoadMountPoint(DirectoryListing listing, MountTableEntry mountpoint, IBackupSummaryInfo info)
        {
            var mountpointSize = mountpoint.GetTotalSizeForMountPoint();
            // The parent accumulates the sizes of all mount points, while the mount node gets only
            // its own size further down.
            listing.Size += mountpointSize;

            var child = listing;
            DirectoryListing mountpointDir = null;
            // debugPath tracks the full path given to each new DirectoryListing, and it carries
            // across path elements.
            var debugPath = listing.Path;

            var parentType = DirectoryType.Normal;
            foreach (var element in mountpoint.PathElements)
            {
                // The type is guessed per element: a colon means a drive, a leading double
                // backslash means a UNC share, and anything else is normal.
                parentType = element.Contains(":") ? DirectoryType.Drive :
                             element.StartsWith("\\\\") ? DirectoryType.Unc : DirectoryType.Normal;

                // With changeMountPointPaths true, the first piece is appended to listing.Path;
                // with it false, the first piece starts a fresh path, prefixed with a double
                // backslash for UNC.
                bool firstElement = changeMountPointPaths;

                foreach (var piece in element.SplitPath())
                {
                    var name = changeMountPointPaths ? piece.ReplaceInvalidFileNameChars('_') : piece;
                    
                    if (!firstElement)
                    {
                        debugPath = parentType == DirectoryType.Unc ? @"\\" + name : name;
                        firstElement = true;
                    }
                    else
                        debugPath = debugPath.CombinePathUnchecked(name);

                    // An existing directory is reused, and resetting parentType means a directory
                    // created beneath it is typed Normal. For example, a second mount point on a
                    // drive already added produces only Normal children.
                    if (child.Directories.TryGetValue(name, out var childListing))
                    {
                        child = childListing;
                        parentType = DirectoryType.Normal;
                        continue;
                    }

                    childListing = new DirectoryListing(debugPath, listing.Created, cancellationToken)
                    {
                        Context = info,
                        DirsLoaded = true //mount point parent directories aren't defined in the database - they are entirely implicit
                    };

                    // Only the first directory this mount point creates gets the drive or UNC
                    // type.
                    if (mountpointDir == null)
                    {
                        childListing.Type = parentType;

                        if (parentType == DirectoryType.Unc)
                            childListing.Loaded = true; //don't attempt to do anything with a UNC path on Windows - it will hang
                    }

                    child.Directories[name] = childListing;
                    mountpointDir = childListing;
                    child = childListing;
                }

                // Runs after each element, so with several elements the handler and id end up on
                // the most recently created directory; Loaded false leaves that node to be filled
                // by LoadMountPointDirectories through OnLoadNodes.
                if (mountpointDir != null)
                {
                    mountpointDir.OnLoadNodes = LoadMountPointDirectories;
                    mountpointDir.Id = mountpoint.IndexId.ToString();
                    mountpointDir.Context = info;
                    mountpointDir.Loaded = false;
                    mountpointDir.Size = mountpointSize;
                }
            }

            if (mountpointDir != null)
            {
                mountpointDir.IsMount = true;
            }
        }

        /// <summary>
        /// Turns the listing itself into the node for the backup's single Meta mount point instead
        /// of building a path under it. Single throws if the mount table has no Meta entry or more
        /// than one.
        /// </summary>
        public void LoadMetaMountPoint(DirectoryListing listing)
        {
            var info = (IBackupSummaryInfo)listing.Context;
            if (info == null) //A listing that's not associated with any backup (e.g. the faux root)
            {
                listing.Loaded = true;
                return;
            }

            lock (info)
            {
                if (listing.DirsLoaded)
                    return;

                var backupLayout = backupLayoutProvider.GetBackupLayout(info.Date);

                listing.Created = info.Date.ToLocalTime();
                listing.LastModified = listing.Created;

                MountTableEntry metaMountPoint = backupLayout.MountTable.Single(m => m.MountType == MountType.Meta);
                listing.OnLoadNodes = LoadMountPointDirectories;
                listing.Id = metaMountPoint.IndexId.ToString();
                listing.Context = info;
                // DirsLoaded false is what lets LoadMountPointDirectories get past its early
                // return and read this listing.
                listing.DirsLoaded = false;
                listing.Size = metaMountPoint.GetTotalSizeForMountPoint();
            }
        }

        /// <summary>
        /// Reads a mount point's index stream and builds its directory tree in one pass. Each
        /// ListingStart opens a directory, which is the listing that CreateChildEntry attached to
        /// its entry or, failing that, listing itself. Entries up to the matching ListingEnd become
        /// its children, so a child's ListingStart must follow the entry that named it, or its
        /// contents land under the mount root.
        /// </summary>
        public void LoadMountPointDirectories(DirectoryListing listing)
        {
            logger.Trace("LoadMountPointDirectories...");

            //This is reading from a volume that never gets modified once completed. That means directory offsets will not change once,
            //they are initially read from the database. This does mean we have to read the database for each and every directory we
            //attempt to load because we don't know the offset initially.
            
            if (listing.Context == null) {
                throw new ApplicationException("BackupInfo has not been set on the listing context");
            }

            var info = (IBackupSummaryInfo)listing.Context;
            var backupLayout = indexStreamProvider.BackupLayoutProvider.GetBackupLayout(info.Date);
            var indexStream = indexStreamProvider.GetBackupIndexStream(info, listing.Id);

            logger.Trace("Done with GetBackupIndexStream.");

            lock (indexStream)
            {
                // Checked inside the lock so only the first of several concurrent callers reads
                // the stream; it also ends a re-entrant call from the OnLoadNodes invocation below
                // once the root listing has been marked loaded.
                if (listing.DirsLoaded)
                    return;

                var indexMetaEntries = Index.GetEntriesFromClientStream(indexStream, backupLayout, listing.Id, null, true, true, loadEverything, null, false);
                DirectoryListing parentDir = null;

                foreach (var meta in indexMetaEntries)
                {
                    listing.ReadyOnLoadNodesTimeout.Restart();

                    if (meta.EntryType == MetaEntryType.ListingEnd)
                    {
                        // A ListingEnd without an open directory is ignored.
                        if (parentDir != null)
                        {
                            parentDir.ReadyOnLoadNodesTimeout.Restart();
                            parentDir.DirsLoaded = true;
                        }
                        parentDir = null;
                        continue;
                    }

                    if (meta.EntryType == MetaEntryType.ListingStart)
                    {
                        var node = meta.Entry as DirectoryEntry;
                        if (node != null)
                        {
                            parentDir = node.Context as DirectoryListing ?? listing; //deal with root mount point (C:\), which doesn't have a parent dir
                            parentDir.IndexOffset = meta.StartOffset; //record the entire listing offset - we might be getting a listing with "C:\" here
                            parentDir.Id = listing.Id; //in either mount point case, this will be correct
                            // Captures the stream, the layout and the start entry so that the file
                            // loaders below can later re-read this directory's files from its
                            // offset.
                            BackupIndexInfo backupIndexInfo = new BackupIndexInfo(backupLayout, indexStream, meta);

                            // Without loadSync, files are built later by LoadMountPointFiles when
                            // the node is opened; with it, CreateChildEntry adds them now and
                            // FilesLoaded is set true at once.
                            if (!loadSync)
                            {
                                parentDir.OnLoadNodes = l => LoadMountPointFiles(l, backupIndexInfo);
                            }
                            // LoadFiles re-reads from the stream every time and includes Item
                            // links, unlike the OnLoadNodes path.
                            parentDir.LoadFiles = l => GetFileEntries(l, backupIndexInfo);
                            parentDir.FilesLoaded = loadSync;
                            parentDir.DirsLoaded = true;
                            if (loadEverything)
                            {
                                // Unix runs first, and each call clears the other kind of
                                // properties when it has data, so an entry with both Linux and
                                // Windows data ends with only WindowsProperties.
                                LoadUnixDirectoryProperties(meta, parentDir);
                                LoadWindowsDirectoryProperties(meta, parentDir);
                            }
                        }
                        continue;
                    }

                    if (parentDir == null || meta.Entry == null)
                        continue; //skip all the File entries

                    CreateChildEntry(meta, parentDir);
                }

                if (listing.ReadyOnLoadNodes(true, true))
                {
                    listing.OnLoadNodes?.Invoke(listing);
                }
            }
        }

        private static void LoadUnixDirectoryProperties(IndexMetaEntry entry, DirectoryListing directory)
        {
            if (entry.LinuxAttributes != null || entry.LinuxExtendedAttributes != null)
            {
                if (directory.UnixProperties == null)
                {
                    directory.UnixProperties = new UnixDirectoryProperties();
                }

                directory.UnixProperties.LinuxAttributes = entry.LinuxAttributes;
                directory.UnixProperties.LinuxExtendedAttributes = entry.LinuxExtendedAttributes;
                directory.WindowsProperties = null;
            }
        }

        private static void LoadWindowsDirectoryProperties(IndexMetaEntry entry, DirectoryListing directory)
        {
            var securityDescriptor = entry.SecurityDescriptor;
            var reparsePoint = entry.ReparsePointData;
            var attributeData = entry.GetWindowsFileBasicInfo();
            if (securityDescriptor != null || reparsePoint != null || attributeData != null)
            {
                if (directory.WindowsProperties == null)
                {
                    directory.WindowsProperties = new WindowsDirectoryProperties();
                }

                directory.WindowsProperties.SecurityDescriptor = entry.SecurityDescriptor;
                directory.WindowsProperties.ReparsePointData = entry.ReparsePointData;
                if (attributeData != null)
                {
                    directory.WindowsProperties.Attributes = attributeData.Attributes;
                    // Created and LastAccessed are overwritten only when basic info exists, while
                    // the security and reparse fields are copied even when null.
                    directory.Created = attributeData.Created;
                    directory.LastAccessed = attributeData.LastAccessed;
                }

                directory.UnixProperties = null;
            }
        }

        /// <summary>
        /// Adds one entry to parent: directories always, files only with loadSync, and links only
        /// with loadEverything.
        /// </summary>
        private void CreateChildEntry(IndexMetaEntry entry, DirectoryListing parent)
        {
            var nodeEntry = entry.Entry as DirectoryEntry;
            if (nodeEntry != null)
            {
                // A listing already under this name is kept with its children and handlers, and
                // only its timestamp and node properties are refreshed.
                if (!parent.Directories.TryGetValue(entry.EntryName, out var listing))
                {
                    listing = CreateDirectoryListing(parent, entry, nodeEntry);
                    parent.Directories[entry.EntryName] = listing;
                }
                else
                {
                    listing.LastModified = nodeEntry.LastModified;
                    LoadDirectoryNodeProperties(entry, listing);
                }
                // Attaching the listing lets the later ListingStart for this directory find it in
                // LoadMountPointDirectories.
                nodeEntry.Context = listing;
            }

            if (loadSync)
            {
                if (entry.Entry is LogicalFileEntry ||
                    entry.Entry is EmbeddedFileEntry)
                {
                    parent.Files[entry.EntryName] = CreateFileEntry(entry, parent.Id);
                    // Returning here keeps file entries out of the link handling below.
                    return;
                }
            }

            if (loadEverything)
            {
                var linkEntry = entry.Entry as LinkEntry;
                if (linkEntry != null)
                {
                    switch (linkEntry.LinkType)
                    {
                        case LinkType.Item:
                            {                            
                                // Item links become files here only with loadSync; otherwise only
                                // LoadFiles, which includes Item links, returns them.
                                if (loadSync)
                                {
                                    var fileEntry = CreateFileEntry(entry, parent.Id);
                                    parent.Files[entry.EntryName] = fileEntry;
                                }

                                break;
                            }
                        case LinkType.Node:
                            {
                                if (!parent.Directories.TryGetValue(entry.EntryName, out var listing))
                                {
                                    listing = CreateDirectoryListing(parent, entry, linkEntry);
                                }
                                else
                                {
                                    LoadDirectoryNodeProperties(entry, listing);
                                }

                                // Windows runs before Unix here, the reverse of the directory
                                // pass, so an entry with both ends with only UnixProperties.
                                LoadWindowsDirectoryProperties(entry, listing);
                                LoadUnixDirectoryProperties(entry, listing);

                                parent.Directories[entry.EntryName] = listing;
                                break;
                            }
                        default:
                            // Any other link type aborts the whole directory pass with this
                            // exception.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        /// <summary>
        /// Any one of these fields being present makes the entry count as Windows data; every field
        /// except attributes is then copied, nulls included, and UnixProperties is dropped.
        /// </summary>
        private void LoadWindowsFileProperties(IndexMetaEntry entry, FileEntry fileEntry)
        {
            var basicInfo = entry.GetWindowsFileBasicInfo();
            if (basicInfo != null ||
                entry.SecurityDescriptor != null ||
                entry.ReparsePointData != null ||
                entry.ExtendedAttributeData != null ||
                entry.ObjectIdData != null ||
                entry.HardLinkId != null)
            {
                if (fileEntry.WindowsProperties == null)
                {
                    fileEntry.WindowsProperties = new WindowsFileProperties();
                }

                if (basicInfo != null)
                {
                    fileEntry.WindowsProperties.Attributes = basicInfo.Attributes;
                    fileEntry.Created = basicInfo.Created;
                    fileEntry.LastAccessed = basicInfo.LastAccessed;
                }
                fileEntry.WindowsProperties.SecurityDescriptor = entry.SecurityDescriptor;
                fileEntry.WindowsProperties.ReparsePointData = entry.ReparsePointData;
                fileEntry.WindowsProperties.ExtendedAttributeData = entry.ExtendedAttributeData;
                fileEntry.WindowsProperties.ObjectIdData = entry.ObjectIdData;
                fileEntry.WindowsProperties.HardLinkId = entry.HardLinkId;
                fileEntry.UnixProperties = null;
            }
        }

        /// <summary>
        /// CreateFileEntry calls this after the Windows loader, so Unix data wins when an entry
        /// carries both.
        /// </summary>
        private void LoadUnixFileProperties(IndexMetaEntry entry, FileEntry fileEntry)
        {
            if (entry.UnixSecurityData != null ||
                entry.UnixFifoData != null ||
                entry.UnixHardLinkData != null ||
                entry.UnixSymLinkData != null ||
                entry.LinuxAttributes != null ||
                entry.LinuxExtendedAttributes != null ||
                entry.UnixDeviceData != null ||
                entry.LinuxSwapFileData != null)
            {
                if (fileEntry.UnixProperties == null)
                {
                    fileEntry.UnixProperties = new UnixFileProperties();
                }

                fileEntry.UnixProperties.UnixSecurityData = entry.UnixSecurityData;
                fileEntry.UnixProperties.UnixFifoData = entry.UnixFifoData;
                fileEntry.UnixProperties.UnixHardLinkData = entry.UnixHardLinkData;
                fileEntry.UnixProperties.UnixSymLinkData = entry.UnixSymLinkData;
                fileEntry.UnixProperties.LinuxAttributes = entry.LinuxAttributes;
                fileEntry.UnixProperties.LinuxExtendedAttributes = entry.LinuxExtendedAttributes;
                fileEntry.UnixProperties.UnixDeviceData = entry.UnixDeviceData;
                fileEntry.UnixProperties.LinuxSwapFileData = entry.LinuxSwapFileData;
                fileEntry.WindowsProperties = null;
            }
        }

        /// <summary>
        /// New listings inherit the parent's Context, which is the backup info that the stream
        /// loaders require.
        /// </summary>
        private DirectoryListing CreateDirectoryListing(DirectoryListing parent, IndexMetaEntry entry, IndexEntry childEntry)
        {
            var listing = new DirectoryListing(parent.Path.CombinePathUnchecked(entry.EntryName),
                childEntry.LastModified, cancellationToken)
            {
                LastChanged = childEntry.LastChanged,
                Context = parent.Context,
                IndexEntryType = entry.Entry.EntryType
            };

            LoadDirectoryNodeProperties(entry, listing);

            return listing;
        }

        private static void LoadDirectoryNodeProperties(IndexMetaEntry entry, DirectoryListing childListing)
        {
            // Unix security data selects Unix properties, otherwise Windows ones are used; the
            // other kind is cleared only when the chosen kind is first created.
            if (entry.UnixSecurityData != null)
            {
                if (childListing.UnixProperties == null)
                {
                    childListing.UnixProperties = new UnixDirectoryProperties();
                    childListing.WindowsProperties = null;
                }

                childListing.UnixProperties.UnixSecurityInfo = entry.UnixSecurityData;
            }
            else
            {
                if (childListing.WindowsProperties == null)
                {
                    childListing.WindowsProperties = new WindowsDirectoryProperties();
                    childListing.UnixProperties = null;
                }

                childListing.WindowsProperties.ReparsePointData = entry.ReparsePointData;
                childListing.WindowsProperties.SecurityDescriptor = entry.SecurityDescriptor;
            }
        }
        
        /// <summary>
        /// Fills a directory's files on first open, excluding link items, then removes itself as
        /// OnLoadNodes so it does not run again.
        /// </summary>
        private void LoadMountPointFiles(DirectoryListing listing, BackupIndexInfo backupIndexInfo)
        {
            // A null Id or a zero offset is treated as having no recorded listing, so the
            // directory is marked loaded with no files.
            if (listing.Id == null || listing.IndexOffset == 0)
            {
                listing.Loaded = true;
                return;
            }

            if (listing.FilesLoaded)
                return;

            var fileEntries = GetFileEntries(listing, backupIndexInfo, false);
            // Clearing first means any files already present are replaced, not merged.
            listing.Files.Clear();
            foreach (var fileEntry in fileEntries)
            {
                listing.Files[fileEntry.Name] = fileEntry;
            }

            listing.FilesLoaded = true;
            listing.OnLoadNodes = null;
        }
        
        private IEnumerable<FileEntry> GetFileEntries(DirectoryListing listing, BackupIndexInfo backupIndexInfo, bool includeLinkItems = true)
        {
            if (listing.Id == null || listing.IndexOffset == 0)
            {
                listing.Loaded = true;
                return new List<FileEntry>();
            }

            if (listing.Context == null) {
                throw new ApplicationException("BackupInfo has not been set on the listing context");
            }

            //This is reading from a volume that never gets modified once completed. That means directory offsets will not change once,
            //they are initially read from the database. This does mean we have to read the database for each and every directory we
            //attempt to load because we don't know the offset initially.
            var backupLayout = backupIndexInfo.BackupLayout;
            var indexStream = backupIndexInfo.IndexStream;
            // Copied to a local, so the by-ref argument below leaves the captured BackupIndexInfo
            // unchanged.
            var indexMetaEntry = backupIndexInfo.MetaEntry;

            lock (indexStream)
            {
                // Keeps only plain entries that are neither directories nor hashless files;
                // symlinks pass only when includeLinkItems is set and the link is an Item link.
                var indexNodes = Index.GetNodeListingEntriesFromClientStream(indexStream, backupLayout, listing.Id, listing.IndexOffset, ref indexMetaEntry, true, loadEverything, null)
                    .Where(node =>
                        node.EntryType == MetaEntryType.Entry &&
                        node.Entry.EntryType != IndexEntryType.Directory &&
                        node.Entry.EntryType != IndexEntryType.HashlessFile &&
                        (
                            (node.Entry.EntryType != IndexEntryType.SymLink) ||
                            (
                                includeLinkItems &&
                                ((LinkEntry) node.Entry).LinkType == LinkType.Item
                            )
                        )
                    );

                // ToList forces the lazy query to read the stream while the lock is held, because
                // returning the query itself would defer the read until after the lock is
                // released.
                return indexNodes.Select(entry => CreateFileEntry(entry, listing.Id)).ToList();
            }
        }

        /// <summary>
        /// Maps an index entry to a FileEntry. Link files get an empty thumbprint, which gives size
        /// 0 and an empty embedded array, and they carry no Id or DataId; any other entry,
        /// including a Node link, throws.
        /// </summary>
        private FileEntry CreateFileEntry(IndexMetaEntry entry, string indexId)
        {
            FileEntry fileEntry = null;
            if (entry.Entry is LogicalFileEntry logicalItem) {
                fileEntry = new FileEntry(entry.EntryName, logicalItem.Thumbprint)
                {
                    LastModified = logicalItem.LastModifiedSafe,
                    LastChanged = logicalItem.LastChangedSafe,
                    DataId = logicalItem.ItemId,
                    Id = indexId
                };
            }
            else if (entry.Entry is EmbeddedFileEntry embeddedItem) {
                // A missing payload becomes an empty array, since CreateEmbeddedFile rejects null.
                fileEntry = FileEntry.CreateEmbeddedFile(entry.EntryName, embeddedItem.Data ?? new byte[0]);
                fileEntry.LastModified = embeddedItem.LastModifiedSafe;
                fileEntry.LastChanged = embeddedItem.LastChangedSafe;
                fileEntry.DataId = embeddedItem.ItemId;
                fileEntry.Id = indexId;
            }
            else if (entry.Entry is LinkEntry linkItem) {
                if (linkItem.LinkType == LinkType.Item)
                {
                    fileEntry = new FileEntry(entry.EntryName, Renvinex.StoragePlatform.Indexing.Thumbprint.Empty)
                    {
                        LastModified = linkItem.LastModified,
                        LastChanged = linkItem.LastChanged
                    };
                }
            }
            
            if (fileEntry != null)
            {
                if (loadEverything)
                {
                    LoadWindowsFileProperties(entry, fileEntry);
                    LoadUnixFileProperties(entry, fileEntry);
                }

                return fileEntry;
            }

            throw new Exception("Invalid file entry");
        }
    }
}
