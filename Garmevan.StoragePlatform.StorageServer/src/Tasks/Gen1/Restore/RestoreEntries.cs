using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore
{
    /// <summary>
    /// One file of a Generation 1 restore: its thumbprint, the path data the client stored with it,
    /// and, once the chains are built, its data file with the patch chain behind it.
    /// </summary>
    public class RestoreEntry : IDisposable
    {
        private WrapperStream dataStream;

        public RestoreEntry(Thumbprint thumbprint)
        {
            Thumbprint = thumbprint;
        }

        public Thumbprint Thumbprint { get; }

        /// <summary>The client's meta data of the file (its path), as stored in the index.</summary>
        public byte[] ClientMetaData { get; set; }

        /// <summary>Where a resumed file's data starts.</summary>
        public long ResumePosition { get; set; }

        /// <summary>The data file with its chain; null until the chains are built, or when the data is missing.</summary>
        public DataFileGen1 DataFile { get; internal set; }

        /// <summary>
        /// True when <see cref="DataStream"/> is the file's content with its patch chain applied and
        /// decompressed, which the sender compresses again; false when it is the stored data as it
        /// is, still compressed as the client sent it.
        /// </summary>
        public bool MustDecompressSource { get; internal set; }

        /// <summary>The data to send: the content with its chain applied, or the stored data.</summary>
        public WrapperStream DataStream =>
            dataStream ?? (dataStream = MustDecompressSource ? DataFile.GetResultingDataStream() : DataFile.GetDataStreamForReading());

        public void Dispose()
        {
            dataStream = null;
            DataFile?.DisposeChain();
            DataFile = null;
        }
    }

    /// <summary>
    /// The files of a Generation 1 restore. <see cref="BuildChains"/> finds each file's data in the
    /// data index; full files are sent as they are stored, patches (and every file, when all must
    /// be decompressed) with their chain applied.
    /// </summary>
    public class RestoreEntries : List<RestoreEntry>
    {
        private readonly string accountDir;

        /// <summary>The data files are read through the data index given to <see cref="BuildChains"/>, which carries the key and folders.</summary>
        public RestoreEntries(string accountDir, string globalDir, byte[] dataKey)
        {
            this.accountDir = accountDir;
        }

        /// <summary>The entries may be sorted by where their data lies on disk.</summary>
        public bool CanReorderFiles { get; set; }

        /// <summary>Every file is sent whole, with its patch chain applied.</summary>
        public bool MustDecompressAllFiles { get; set; }

        /// <summary>True when every entry is a small file held in memory, so the data index is no longer needed; this list keeps no file in memory.</summary>
        public bool CachedAllSmallFiles => false;

        /// <summary>The bytes to send: the whole sizes of decompressed files and the stored sizes (in the data index) of other files.</summary>
        public long TotalSize => this.Sum(entry => entry.DataFile == null ? 0 : entry.MustDecompressSource ? entry.Thumbprint.Size : entry.DataFile.DataIndexEntry.LocalSize);

        /// <summary>
        /// Finds each entry's data file and its chain. With verifyChunks every data file is opened
        /// here, so damaged data shows before anything is sent; a file that cannot be found or
        /// opened throws when throwOnCorruption is set, and otherwise leaves the entry without data.
        /// </summary>
        public void BuildChains(DataIndex dataIndex, Base task, CancellationToken token, bool verifyChunks, bool throwOnCorruption, bool asyncStreams)
        {
            foreach (var entry in this)
            {
                if (task.Terminated) return;
                token.ThrowIfCancellationRequested();
                InstanceEntry instance = dataIndex.GetEntry(entry.Thumbprint);
                try
                {
                    if (instance == null)
                    {
                        throw new KeyNotFoundException(string.Format(Properties.Resources.File_not_found_in_Index, entry.Thumbprint.ToShortString(true)));
                    }
                    var dataFile = new DataFileGen1(dataIndex, instance, token) { AsyncStreamsEnabled = asyncStreams };
                    if (verifyChunks)
                    {
                        dataFile.Open();
                    }
                    entry.DataFile = dataFile;
                    entry.MustDecompressSource = MustDecompressAllFiles || instance.IsPatch;
                }
                catch (Exception ex)
                {
                    if (throwOnCorruption) throw;
                    task.TaskLogger.LogWarn("Data for {0} could not be found: {1}", entry.Thumbprint, ex.Message);
                }
            }
            task.TaskLogger.LogDebug("Restore chains built for {0} files in {1}", Count, accountDir);
        }

        /// <summary>Orders the entries by the volume and bucket file of their data, when reordering is allowed.</summary>
        public void SortForOptimalDiskAccess(Base task)
        {
            if (!CanReorderFiles) return;
            Sort((x, y) => string.CompareOrdinal(x.DataFile?.FileName, y.DataFile?.FileName));
        }

        /// <summary>The index of the entry for which compare returns 0, in a list sorted the same way; else a negative number.</summary>
        public int FindInSortedList(Func<RestoreEntry, int> compare)
        {
            int low = 0, high = Count - 1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                int c = compare(this[mid]);
                if (c == 0) return mid;
                if (c < 0) high = mid - 1;
                else low = mid + 1;
            }
            return ~low;
        }

        public void DisposeEntries()
        {
            foreach (var entry in this)
            {
                entry.Dispose();
            }
        }
    }
}
