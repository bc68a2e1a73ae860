/*
 * Computes which files changed or were added between a backup and its predecessor by walking their
 * index files, yielding pairs of new and old thumbprints where the old one is Thumbprint.Empty for
 * an added file. The BackupInfo overload picks the Gen1 or Gen3 path from the new backup, and both
 * backups must share that generation. The Gen1 path opens one index per backup. The Gen3 path
 * reads both backup layouts, checks that every mounted index file exists, and compares the indexes
 * of mount points that match by type and path elements. Both paths end in the stream overload,
 * which hands the two entry enumerators to a hash-keyed comparison for Gen1 or to a recursive,
 * listing-by-listing walk for Gen3 that moves the old enumerator forward in step with the new one.
 * Files deleted since the previous backup are not reported.
 */
namespace Garmevan.StoragePlatform.Indexing
{
    using NLog;
    using Gen3;
    using Renvinex.Utilities.Collections;
    using Renvinex.Utilities.FileSystem;
    using Renvinex.Utilities.Strings;
    using Renvinex.StoragePlatform.Indexing;
    using Storage = Renvinex.Utilities.Storage;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>Exposes the difference between two indexes.</summary>
    /// <remarks>
    /// Also known as delta generation, a backup is compared to its predecessor to find files that have been changed or added between these backups.
    /// </remarks>
    public static class IndexDiff
    {

        #region Types

        /// <summary>Locates distinct files in the indexes.</summary>
        public struct FilePair
        {
            /// <summary>Instantiates a <see cref="FilePair" />.</summary>
            public FilePair(Thumbprint newFile, Thumbprint oldFile)
            {
                // OldFile is set to Thumbprint.Empty when the new file has no counterpart in the
                // previous index.
                this.NewFile = newFile;
                this.OldFile = oldFile;
            }

            /// <summary>The new file in the file pair.</summary>
            public Thumbprint NewFile { get; }

            /// <summary>The old file in the file pair.</summary>
            public Thumbprint OldFile { get; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Shared class logger; the Gen3 walk writes trace lines for some of the added and changed
        /// files it reports.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used by the name helpers for case-insensitive comparisons in place of the framework's
        /// OrdinalIgnoreCase comparison; the single static instance is shared by all calls.
        /// </summary>
        private static readonly ClientCharsetComparer customComparer = ClientCharsetComparer.Instance;

        #endregion
        #region Methods

        /// <summary>Locates distinct files in the given indexes.</summary>
        /// <param name="newBackup">The new backup.</param>
        /// <param name="previousBackup">The previous backup.</param>
        /// <param name="dataKey">The decryption key used to access the encrypted backup data.</param>
        /// <param name="onProgress">An optional callback to receive progress notification.</param>
        /// <param name="caseSensitive">If non-null, name comparisons are handled in this case-sensitivity.</param>
        public static IEnumerable<FilePair> GetDifference(BackupInfo newBackup, BackupInfo previousBackup, byte[] dataKey, Action<long, long> onProgress = null, bool? caseSensitive = null)
        {
            // Only the new backup's generation picks the path; each generation-specific overload
            // then rejects a previous backup of the other generation with an ArgumentException.
            if (!newBackup.IsGen3)
            {
                return GetDifferenceGen1(newBackup, previousBackup, dataKey, onProgress, caseSensitive);
            }

            return GetDifferenceGen3(newBackup, previousBackup, dataKey, onProgress, caseSensitive);
        }

        /// <summary>
        /// Not an iterator itself, so its generation and index-file checks throw as soon as it is
        /// called and both index streams are opened at once; their entries are read only when the
        /// returned sequence is enumerated.
        /// </summary>
        private static IEnumerable<FilePair> GetDifferenceGen1(BackupInfo newBackup, BackupInfo previousBackup,
            byte[] dataKey, Action<long, long> onProgress = null, bool? caseSensitive = null)
        {
            if (newBackup.IsGen3)
            {
                throw new ArgumentException(Properties.Resources.Backup_is_not_in_the_appropriate_format, nameof(newBackup));
            }

            if (previousBackup.IsGen3)
            {
                throw new ArgumentException(Properties.Resources.Backup_is_not_in_the_appropriate_format, nameof(previousBackup));
            }
            
            // Each backup's index path is checked before any stream is opened, so a missing index
            // fails with an InvalidDataException that names that path.
            string newPath = newBackup.FullPath;
            FileInformation entry = Storage.FileSystem.GetEntry(newPath);
            if (entry == null)
            {
                throw new InvalidDataException("Index file is missing for backup " + newPath);
            }

            string prevPath = previousBackup.FullPath;
            FileInformation prevIndexEntry = Storage.FileSystem.GetEntry(prevPath);
            if (prevIndexEntry == null)
            {
                throw new InvalidDataException("Index file is missing for backup " + prevPath);
            }

            // The progress callback is attached only to the new index; the previous one is opened
            // with the same data key but reports no progress. Null layouts and Guid.Empty ids are
            // passed because Gen1 indexes carry neither.
            Stream newIndexStream = Index.GetStreamForClientFile(newPath, dataKey, onProgress);
            Stream prevIndexStream = Index.GetStreamForClientFile(prevPath, dataKey);
            return GetDifference(newIndexStream, null, Guid.Empty, prevIndexStream, null, Guid.Empty, caseSensitive);
        }

        /// <summary>
        /// An iterator method, so none of these checks run until the caller starts enumerating; a
        /// missing layout or index file surfaces from the first MoveNext rather than from this
        /// call.
        /// </summary>
        private static IEnumerable<FilePair> GetDifferenceGen3(BackupInfo newBackup, BackupInfo previousBackup,
            byte[] dataKey, Action<long, long> onProgress = null, bool? caseSensitive = null)
        {
            if (!newBackup.IsGen3)
            {
                throw new ArgumentException(Properties.Resources.Backup_is_not_in_the_appropriate_format, nameof(newBackup));
            }

            if (!previousBackup.IsGen3)
            {
                throw new ArgumentException(Properties.Resources.Backup_is_not_in_the_appropriate_format, nameof(previousBackup));
            }

            if (!newBackup.LayoutExists)
            {
                throw new InvalidDataException("Backup layout file is missing for backup " + newBackup.LayoutPath);
            }

            if (!previousBackup.LayoutExists)
            {
                throw new InvalidDataException("Backup layout file is missing for backup " + previousBackup.LayoutPath);
            }

            // Both layouts are opened with the caller's data key; each index stream is later
            // decrypted with its own layout's key-table key instead.
            BackupLayout newBackupLayout = new BackupLayout(newBackup.LayoutPath, new[] { dataKey });
            BackupLayout prevBackupLayout = new BackupLayout(previousBackup.LayoutPath, new[] { dataKey });

            // Every mount point of both layouts is checked up front, so a missing index file fails
            // before any pair is yielded rather than partway through.
            ValidateIndexFiles(newBackupLayout, newBackup.FullPath);
            ValidateIndexFiles(prevBackupLayout, previousBackup.FullPath);

            // Only the new layout's mount points are iterated, so a mount point present only in
            // the previous backup contributes nothing.
            foreach (MountTableEntry mountPoint in newBackupLayout.MountTable)
            {
                string newIndexPath = Formatting.CombinePath(newBackup.FullPath, mountPoint.IndexId + ".index");

                // A previous mount point matches when its mount type is equal and its path
                // elements pass ContentsEquals against the new one's; the first such match is
                // used.
                MountTableEntry prevMountPoint = prevBackupLayout.MountTable.FirstOrDefault(m =>
                    (m.MountType == mountPoint.MountType) && m.PathElements.ContentsEquals(mountPoint.PathElements));

                if (prevMountPoint == null)
                {
                    // With no matching mount point in the previous backup, every logical file in
                    // this index is reported as added; only Entry items holding a LogicalFileEntry
                    // are kept, so directories and listing markers are skipped.
                    foreach (LogicalFileEntry newLogEntry in Index.GetEntriesFromClientIndex(newIndexPath, newBackupLayout, true, false, false, false, null, onProgress)
                        .Where(e => e.EntryType == MetaEntryType.Entry).Select(e => e.Entry).OfType<LogicalFileEntry>())
                    {
                        yield return new FilePair(newLogEntry.Thumbprint, Thumbprint.Empty);
                    }
                    continue;
                }

                // The previous index file is named by the matched previous mount point's IndexId,
                // which need not equal the new one's.
                string prevIndexPath = Formatting.CombinePath(previousBackup.FullPath, prevMountPoint.IndexId + ".index");

                Stream newIndexStream = Index.GetStreamForClientFile(newIndexPath, newBackupLayout.KeyTable.Key, onProgress);
                Stream prevIndexStream = Index.GetStreamForClientFile(prevIndexPath, prevBackupLayout.KeyTable.Key);

                // Each matched mount-point pair is diffed on its own, and its pairs are passed
                // through before the next mount point is read.
                foreach (FilePair filePair in GetDifference(newIndexStream, newBackupLayout, mountPoint.IndexId, prevIndexStream, prevBackupLayout, prevMountPoint.IndexId, caseSensitive))
                {
                    yield return filePair;
                }
            }
        }

        /// <summary>Locates distinct files in the given index streams.</summary>
        /// <param name="newIndexStream">The new index stream.</param>
        /// <param name="newlayout">The backup layout of the new index, or null for Gen1 indexes.</param>
        /// <param name="newIndexId">The id of the new index stream, or Guid.Empty for Gen1 indexes.</param>
        /// <param name="previousIndexStream">The previous index stream.</param>
        /// <param name="previousLayout">The backup layout of the previous index, or null for Gen1 indexes.</param>
        /// <param name="previousIndexId">The id of the previous index stream, or Guid.Empty for Gen1 indexes.</param>
        /// <param name="caseSensitive">If non-null, name comparisons are handled in this case-sensitivity.</param>
        public static IEnumerable<FilePair> GetDifference(Stream newIndexStream, BackupLayout newlayout, Guid newIndexId,
                                                          Stream previousIndexStream, BackupLayout previousLayout, Guid previousIndexId,
                                                          bool? caseSensitive = null)
        {
            // Path data and node-end markers are requested because the Gen3 walk matches files by
            // PathData and uses NodeEnd entries to tell when a nested listing is over.
            byte newGen;
            IEnumerable<IndexMetaEntry> newEntriesOriginal = Index.GetEntriesFromClientStream(
                newIndexStream, newlayout, newIndexId, out newGen,
                needPathData: true, includeNodeEnds: true);
            // A generation byte of 8 or above counts as Gen3, decided from what each index stream
            // reports. For example, a new index at 8 and a previous one at 7 fail the generation
            // check below.
            bool newGen3 = (newGen >= 8);

            byte oldGen;
            IEnumerable<IndexMetaEntry> oldEntriesOriginal = Index.GetEntriesFromClientStream(
                previousIndexStream, previousLayout, previousIndexId, out oldGen,
                needPathData: true, includeNodeEnds: true);
            bool oldGen3 = (oldGen >= 8);

            // true maps to Ordinal and false to OrdinalIgnoreCase; null leaves CurrentCulture, the
            // default StringComparison value, which the Gen3 walk replaces with a choice read from
            // the index header. The Gen1 comparison matches by path hash and does not use this
            // value.
            StringComparison comparisonType = caseSensitive.HasValue
                                                  ? (caseSensitive.Value ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)
                                                  : StringComparison.CurrentCulture;

            // Both enumerators are obtained before the try so that the finally block disposes them
            // whether the comparison completes, throws, or the caller stops enumerating early.
            var newEntriesEnumerator = newEntriesOriginal.GetEnumerator();
            var oldEntriesEnumerator = oldEntriesOriginal.GetEnumerator();
            try
            {
                // The generation check sits inside the try, so a mismatch still disposes both
                // enumerators.
                if (newGen3 != oldGen3)
                {
                    throw new ArgumentException("Index streams must have the same Generation", nameof(newIndexStream));
                }
                else if (newGen3)
                // GEN 3
                {
                    // The top-level call passes true for sameDirectory, treating the outermost
                    // listing of the new index as present in the previous one.
                    foreach (var filePair in GetDifferenceGen3(newEntriesEnumerator, oldEntriesEnumerator, comparisonType, true))
                    {
                        yield return filePair;
                    }
                }
                else
                // GEN 1
                {
                    foreach (var filePair in GetDifferenceGen1(newEntriesEnumerator, oldEntriesEnumerator))
                    {
                        yield return filePair;
                    }
                }
            }
            finally
            {
                newEntriesEnumerator.Dispose();
                oldEntriesEnumerator.Dispose();
            }
        }

        /// <summary>
        /// Matches files by path hash instead of walking both indexes in step, so the two indexes
        /// may list their files in different orders.
        /// </summary>
        private static IEnumerable<FilePair> GetDifferenceGen1(IEnumerator<IndexMetaEntry> newEntriesEnumerator, IEnumerator<IndexMetaEntry> oldEntriesEnumerator)
        {
            // If the new index is empty, nothing is reported. If only the previous index is
            // empty, every file in the new index is reported as added.
            if (!newEntriesEnumerator.MoveNext())
            {
                yield break;
            }

            if (!oldEntriesEnumerator.MoveNext())
            {
                // The MoveNext above already put the new enumerator on its first entry, so a
                // do-while processes Current before advancing; a plain while loop would skip that
                // entry.
                do
                {
                    LogicalFileEntry addedFile = newEntriesEnumerator.Current.Entry as LogicalFileEntry;
                    if (addedFile != null)
                    {
                        yield return new FilePair(addedFile.Thumbprint, Thumbprint.Empty);
                    }
                }
                while (newEntriesEnumerator.MoveNext());
                yield break;
            }

            // Need data only for matching
            newEntriesEnumerator.Current.NeedPathData = false;
            oldEntriesEnumerator.Current.NeedPathData = false;

            // Byte-array keys use reference equality by default, so HashComparer.Instance supplies
            // the equality used for lookups; if the new index holds the same hash twice, the later
            // thumbprint wins.
            Dictionary<byte[], Thumbprint> newEntries = new Dictionary<byte[], Thumbprint>(HashComparer.Instance);
            do
            {
                LogicalFileEntry file = newEntriesEnumerator.Current.Entry as LogicalFileEntry;
                if (file != null)
                {
                    newEntries[file.PathHash] = file.Thumbprint;
                }
            }
            while (newEntriesEnumerator.MoveNext());

            // Old entries are walked once. A hash found in the map with a different thumbprint is
            // reported as changed, and any found hash is removed so it is not reported again as
            // added. Example: new {A:t1, B:t2} and old {A:t0, C:t3} yield (t1, t0) and then (t2,
            // Empty), while C is ignored.
            do
            {
                LogicalFileEntry oldFile = oldEntriesEnumerator.Current.Entry as LogicalFileEntry;
                Thumbprint newThumbprint;
                if (oldFile != null && newEntries.TryGetValue(oldFile.PathHash, out newThumbprint))
                {
                    if (!newThumbprint.Equals(oldFile.Thumbprint))
                    {
                        yield return new FilePair(newThumbprint, oldFile.Thumbprint);
                    }
                    newEntries.Remove(oldFile.PathHash);
                }
            }
            while (oldEntriesEnumerator.MoveNext());

            // Whatever remains had no path in the previous index and is reported as added with an
            // empty old thumbprint.
            foreach (Thumbprint thumbprint in newEntries.Values)
            {
                yield return new FilePair(thumbprint, Thumbprint.Empty);
            }
        }

        /// <summary>Compares two Gen3 index listings directory by directory, descending into nested listings.</summary>
        /// <param name="newEntriesEnumerator">The enumerator over the new index entries.</param>
        /// <param name="oldEntriesEnumerator">The enumerator over the previous index entries.</param>
        /// <param name="comparisonType">The comparison used for names and paths.</param>
        /// <param name="sameDirectory">Whether the current listing exists in the previous index.</param>
        /// <returns>An enumeration of FilePairs. OldFile is empty if the file was added.</returns>
        private static IEnumerable<FilePair> GetDifferenceGen3(IEnumerator<IndexMetaEntry> newEntriesEnumerator,
            IEnumerator<IndexMetaEntry> oldEntriesEnumerator, StringComparison comparisonType, bool sameDirectory)
        {
            // sameDirectory is overwritten whenever a nested listing starts, so its value on entry
            // is kept here to decide whether to align the old enumerator at ListingEnd and
            // NodeEnd.
            bool startedInSameDirectory = sameDirectory;
            // Cache of the previous listing's file entries keyed by PathData. It is filled by the
            // first linear scan below so that later new files are looked up instead of rescanned,
            // and it is cleared whenever a listing starts or ends.
            Dictionary<string, LogicalFileEntry> directoryEntries = null;
            // Names of the previous listing's subdirectories, gathered at the first new
            // subdirectory entry; a nested listing whose name is not found here is treated as
            // absent from the previous index.
            List<string> sameDirectoryEntriesNames = null;
            // Starts true, which allows files to be compared. It turns false at the first
            // subdirectory entry in a listing that exists in the previous index, and after that no
            // file entries in this call are compared or reported.
            bool ignoreLogicalFiles = true;

            IndexMetaEntry newIndexMetaEntry;
            // Both enumerators are shared with nested calls. Each call consumes new entries until
            // its NodeEnd or Footer, and the old enumerator only ever moves forward, so the walk
            // relies on both indexes listing entries in the same order.
            while (newEntriesEnumerator.MoveNext())
            {
                newIndexMetaEntry = newEntriesEnumerator.Current;

                // Only the default CurrentCulture, used when no case sensitivity was requested, is
                // replaced. The entry's header chooses Ordinal when it reports case-sensitive or
                // is missing, and OrdinalIgnoreCase otherwise. The chosen value is passed down to
                // nested calls.
                if (comparisonType == default)
                {
                    comparisonType = (newIndexMetaEntry.Header?.CaseSensitive ?? true)
                        ? StringComparison.Ordinal
                        : StringComparison.OrdinalIgnoreCase;
                }

                switch (newIndexMetaEntry.EntryType)
                {
                    case MetaEntryType.ListingStart:
                    {
                        directoryEntries?.Clear();

                        // A listing's name is its own EntryName, else the name in the last Parents
                        // tuple, else empty.
                        string listingName = newIndexMetaEntry.EntryName ?? newIndexMetaEntry.Parents?.LastOrDefault()?.Item2 ?? string.Empty;
                        if (!Formatting.IsNullOrEmpty(listingName))
                        {
                            // A named listing is sought in the previous index only if its name was
                            // gathered from the previous listing's subdirectories. This membership
                            // test uses the framework comparer matching comparisonType, while the
                            // seek below uses SameName.
                            if (sameDirectoryEntriesNames != null &&
                                sameDirectoryEntriesNames.Contains(listingName, (comparisonType == StringComparison.OrdinalIgnoreCase) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
                            {
                                // Seeks forward through old entries for a ListingStart with this
                                // name. Non-listing entries keep the seek going, and the ref
                                // overload stops it on a match or on the first listing that sorts
                                // after the name. Example: when seeking "b", an old "a" continues
                                // the seek and "c" stops it with no match.
                                bool continueSeeking = true;
                                IndexMetaEntry oldIndexMetaEntry = oldEntriesEnumerator.Current;
                                sameDirectory = oldIndexMetaEntry != null && oldIndexMetaEntry.EntryType == MetaEntryType.ListingStart && SameName(oldIndexMetaEntry, listingName, comparisonType, ref continueSeeking);
                                while (continueSeeking && oldIndexMetaEntry != null)
                                {
                                    if (!oldEntriesEnumerator.MoveNext())
                                    {
                                        break;
                                    }

                                    oldIndexMetaEntry = oldEntriesEnumerator.Current;
                                    sameDirectory = oldIndexMetaEntry != null && oldIndexMetaEntry.EntryType == MetaEntryType.ListingStart && SameName(oldIndexMetaEntry, listingName, comparisonType, ref continueSeeking);
                                }

                                // The name is removed once sought, so a second new listing with
                                // the same name takes the else branch and is treated as absent.
                                sameDirectoryEntriesNames.Remove(listingName);
                            }
                            else
                            {
                                // A subdirectory not named in the previous listing is new, and the
                                // nested call receives false so that its files are reported as
                                // added.
                                sameDirectory = false;
                            }
                        }
                        else
                        {
                            // An unnamed listing is matched to an old ListingStart whose resolved
                            // name is also empty. The seek moves forward until one is found, a
                            // ListingEnd is reached, or the old entries run out.
                            IndexMetaEntry oldIndexMetaEntry = oldEntriesEnumerator.Current;
                            sameDirectory = oldIndexMetaEntry != null && oldIndexMetaEntry.EntryType == MetaEntryType.ListingStart && SameName(oldIndexMetaEntry, listingName, comparisonType);
                            while (!sameDirectory)
                            {
                                if (!oldEntriesEnumerator.MoveNext())
                                {
                                    break;
                                }

                                oldIndexMetaEntry = oldEntriesEnumerator.Current;
                                sameDirectory = oldIndexMetaEntry != null && oldIndexMetaEntry.EntryType == MetaEntryType.ListingStart && SameName(oldIndexMetaEntry, listingName, comparisonType);
                                if (oldIndexMetaEntry == null || oldIndexMetaEntry.EntryType == MetaEntryType.ListingEnd)
                                {
                                    break;
                                }
                            }
                        }

                        // The nested call consumes new entries up to its NodeEnd and then returns
                        // here; this call's sameDirectory keeps the value set for the nested
                        // listing.
                        foreach (FilePair filePair in GetDifferenceGen3(newEntriesEnumerator, oldEntriesEnumerator, comparisonType, sameDirectory))
                        {
                            yield return filePair;
                        }
                        break;
                    }
                    case MetaEntryType.ListingEnd:
                        // Cached old files belong to the listing just closed, so they are dropped.
                        directoryEntries?.Clear();

                        // For a listing that exists in the previous index, the old enumerator
                        // moves to the ListingEnd with equal PathData so both sides leave the
                        // listing together; if the old entries run out first, this call ends.
                        if (startedInSameDirectory)
                        {
                            for (IndexMetaEntry oldIndexMetaEntry = oldEntriesEnumerator.Current;
                                 oldIndexMetaEntry != null && (oldIndexMetaEntry.EntryType != MetaEntryType.ListingEnd || !oldIndexMetaEntry.PathData.Equals(newIndexMetaEntry.PathData, comparisonType));
                                 oldIndexMetaEntry = oldEntriesEnumerator.Current)
                            {
                                if (!oldEntriesEnumerator.MoveNext())
                                {
                                    yield break;
                                }
                            }
                        }

                        break;
                    case MetaEntryType.NodeEnd:
                        // As at ListingEnd, the old enumerator is aligned to the NodeEnd with
                        // equal PathData. This call then clears the gathered subdirectory names
                        // and returns to the caller that opened the listing.
                        if (startedInSameDirectory)
                        {
                            for (IndexMetaEntry oldIndexMetaEntry = oldEntriesEnumerator.Current;
                                 oldIndexMetaEntry != null && (oldIndexMetaEntry.EntryType != MetaEntryType.NodeEnd || !oldIndexMetaEntry.PathData.Equals(newIndexMetaEntry.PathData, comparisonType));
                                 oldIndexMetaEntry = oldEntriesEnumerator.Current)
                            {
                                if (!oldEntriesEnumerator.MoveNext())
                                {
                                    yield break;
                                }
                            }
                        }

                        sameDirectoryEntriesNames?.Clear();
                        yield break;
                    case MetaEntryType.Entry:
                    {
                        // Files are compared only until the first subdirectory entry is met in a
                        // listing that exists in both indexes.
                        if (ignoreLogicalFiles)
                        {
                            LogicalFileEntry newLogEntry = newIndexMetaEntry.Entry as LogicalFileEntry;
                            if (newLogEntry != null)
                            {
                                // In a listing absent from the previous index every file is new,
                                // so the old enumerator is not examined.
                                if (!sameDirectory)
                                {
                                    // third scenario
                                    logger.Trace("Found new file {0} ({1})", newIndexMetaEntry.PathData, newLogEntry);
                                    yield return new FilePair(newLogEntry.Thumbprint, Thumbprint.Empty);
                                    break;
                                }

                                // Once the first scan has cached the previous listing's other
                                // files, later files are looked up by PathData; a file found with
                                // an equal thumbprint yields nothing.
                                if (directoryEntries != null)
                                {
                                    LogicalFileEntry oldFileEntry;
                                    if (!directoryEntries.TryGetValue(newIndexMetaEntry.PathData, out oldFileEntry))
                                    {
                                        // third scenario
                                        logger.Trace("Found new file {0} ({1})", newIndexMetaEntry.PathData, newLogEntry);
                                        yield return new FilePair(newLogEntry.Thumbprint, Thumbprint.Empty);
                                    }
                                    else if (!oldFileEntry.Thumbprint.Equals(newLogEntry.Thumbprint))
                                    {
                                        // second scenario
                                        logger.Trace("Found patch file {0} ({1}) with base file ({2})", newIndexMetaEntry.PathData, newLogEntry, oldFileEntry);
                                        yield return new FilePair(newLogEntry.Thumbprint, oldFileEntry.Thumbprint);
                                    }
                                }
                                else
                                {
                                    // The first file in a listing scans old entries from the
                                    // current position up to the ListingEnd, stopping early at an
                                    // old directory entry and leaving the enumerator on it. The
                                    // scan does not stop at the path match, so every other old
                                    // file is cached in this pass. Example: for new file x and old
                                    // files w, x, y, x is compared, and w and y are cached for the
                                    // new files that follow.
                                    bool foundConnectedMatch = false;
                                    for (IndexMetaEntry oldLogEntry = oldEntriesEnumerator.Current;
                                         oldLogEntry != null && oldLogEntry.EntryType != MetaEntryType.ListingEnd;
                                         oldLogEntry = oldEntriesEnumerator.Current)
                                    {
                                        if (oldLogEntry.EntryType == MetaEntryType.Entry)
                                        {
                                            LogicalFileEntry oldFileEntry = oldLogEntry.Entry as LogicalFileEntry;
                                            if (oldFileEntry != null)
                                            {
                                                if (oldLogEntry.PathData.Equals(
                                                        newIndexMetaEntry.PathData, comparisonType))
                                                {
                                                    // first scenario
                                                    // we found path match
                                                    foundConnectedMatch = true;

                                                    if (!oldFileEntry.Thumbprint.Equals(newLogEntry.Thumbprint))
                                                    {
                                                        // second scenario
                                                        logger.Trace("Found patch file {0} ({1}) with base file ({2})", newIndexMetaEntry.PathData, newLogEntry, oldFileEntry);
                                                        yield return new FilePair(newLogEntry.Thumbprint, oldFileEntry.Thumbprint);
                                                    }
                                                }
                                                else
                                                {
                                                    // this file will probably be skipped due to folder not existing in new index

                                                    if (directoryEntries == null)
                                                    {
                                                        directoryEntries = new Dictionary<string, LogicalFileEntry>((comparisonType == StringComparison.OrdinalIgnoreCase) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                                                    }

                                                    directoryEntries[oldLogEntry.PathData] = oldFileEntry;
                                                }
                                            }
                                            else
                                            {
                                                DirectoryEntry oldDirEntry = oldLogEntry.Entry as DirectoryEntry;
                                                if (oldDirEntry != null)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // The enumerator advances after every entry in the range,
                                        // so markers and non-file entries are stepped over as
                                        // well.
                                        if (!oldEntriesEnumerator.MoveNext())
                                        {
                                            break;
                                        }
                                    }

                                    // No old file with this path was found in the scanned range,
                                    // so the file is reported as added.
                                    if (!foundConnectedMatch)
                                    {
                                        // third scenario
                                        yield return new FilePair(newLogEntry.Thumbprint, Thumbprint.Empty);
                                    }
                                }
                            }
                        }

                        // At a subdirectory entry of a listing present in both indexes, file
                        // comparison ends and the previous listing's subdirectory names are
                        // gathered for the ListingStart lookup.
                        if (sameDirectory)
                        {
                            DirectoryEntry newSubDirEntry = newIndexMetaEntry.Entry as DirectoryEntry;
                            if (newSubDirEntry != null)
                            {
                                ignoreLogicalFiles = false;

                                // Collects the names of old DirectoryEntry items up to the
                                // ListingEnd and leaves the old enumerator there, so later
                                // subdirectory entries in this listing find nothing more to add;
                                // if the old entries run out, this call ends.
                                for (IndexMetaEntry oldSubEntry = oldEntriesEnumerator.Current;
                                     oldSubEntry != null && oldSubEntry.EntryType != MetaEntryType.ListingEnd;
                                     oldSubEntry = oldEntriesEnumerator.Current)
                                {
                                    if (oldSubEntry.EntryType == MetaEntryType.Entry && oldSubEntry.Entry is DirectoryEntry)
                                    {
                                        if (sameDirectoryEntriesNames == null)
                                        {
                                            sameDirectoryEntriesNames = new List<string>();
                                        }

                                        sameDirectoryEntriesNames.Add(oldSubEntry.EntryName);
                                    }

                                    if (!oldEntriesEnumerator.MoveNext())
                                    {
                                        yield break;
                                    }
                                }
                            }
                        }

                        break;
                    }
                    // A Footer ends this call without aligning the old enumerator.
                    case MetaEntryType.Footer:
                        yield break;
                }
            }
        }

        /// <summary>
        /// Resolves the entry's name the same way listing names are resolved, then tests for
        /// equality only, without ordering.
        /// </summary>
        private static bool SameName(IndexMetaEntry entry, string matchEntryName, StringComparison comparisonType)
        {
            string entryName = entry.EntryName ?? entry.Parents?.LastOrDefault()?.Item2 ?? string.Empty;
            return SameName(entryName, matchEntryName, comparisonType);
        }

        /// <summary>
        /// Case-insensitive equality goes through the shared customComparer; every other comparison
        /// type uses string.Equals.
        /// </summary>
        private static bool SameName(string entryName, string matchEntryName, StringComparison comparisonType)
        {
            if (comparisonType == StringComparison.OrdinalIgnoreCase)
            {
                return (Compare(entryName, matchEntryName, customComparer) == 0);
            }
            else
            {
                return entryName.Equals(matchEntryName, comparisonType);
            }
        }

        /// <summary>
        /// Tells the seek loop whether to keep moving. A match or an entry that sorts after the
        /// sought name clears continueSeeking, while one that sorts before leaves it unchanged so
        /// the loop advances.
        /// </summary>
        private static bool SameName(IndexMetaEntry entry, string matchEntryName, StringComparison comparisonType,
            ref bool continueSeeking)
        {
            int result = Compare(entry, matchEntryName, comparisonType);

            if (result == 0)
            {
                continueSeeking = false;
                return true;
            }

            if (result > 0)
            {
                continueSeeking = false;
            }

            return false;
        }

        /// <summary>
        /// Returns the signed order of the entry's resolved name against matchEntryName, using
        /// customComparer for case-insensitive comparison and string.Compare otherwise.
        /// </summary>
        private static int Compare(IndexMetaEntry entry, string matchEntryName, StringComparison comparisonType)
        {
            string entryName = entry.EntryName ?? entry.Parents?.LastOrDefault()?.Item2 ?? string.Empty;

            if (comparisonType == StringComparison.OrdinalIgnoreCase)
            {
                return Compare(entryName, matchEntryName, customComparer);
            }
            else
            {
                // The whole names are compared. A result greater than zero stops the
                // search in the ref overload.
                return string.Compare(entryName, matchEntryName, comparisonType);
            }
        }

        /// <summary>
        /// Thin wrapper through which both case-insensitive comparison paths pass.
        /// </summary>
        private static int Compare(string entryName, string matchEntryName, IComparer<string> comparer)
        {
            return comparer.Compare(entryName, matchEntryName);
        }

        /// <summary>
        /// Throws InvalidDataException for the first mount point whose index file, named by its
        /// IndexId with an .index extension in the backup directory, does not exist; a layout with
        /// an empty mount table passes.
        /// </summary>
        internal static void ValidateIndexFiles(BackupLayout layout, string backupDirPath)
        {
            foreach (MountTableEntry newMountPoint in layout.MountTable)
            {
                string indexFilePath = Formatting.CombinePath(backupDirPath, newMountPoint.IndexId + ".index");
                if (!Storage.FileSystem.FileExists(indexFilePath))
                {
                    throw new InvalidDataException("Index file is missing: " + indexFilePath);
                }
            }
        }

        #endregion
    }
}
