using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Settings;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    /// <summary>A compressed, encrypted and single-instanced source file</summary>
    public sealed class DataFileGen1 : IDisposable
    {
        /// <summary>Signature in the first eight bytes of the file</summary>
        public const ulong SIGNATURE = 4698736853888145930UL;

        #region Constants

        /// <summary>
        /// Constant for indicating that we do not know the size of the decrypted data in the file.
        /// </summary>
        private const int SIZE_UNKNOWN = -1;

        /// <summary>
        /// Signature 8 + version 1 + length 8 + CRC 4 + encryption 1 + flags 1 + compression 1 = 24
        /// bytes.
        /// </summary>
        internal const int FIXED_HEADER_SIZE = 24;

        #endregion

        #region Static Fields

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly bool encryptDataFiles = AppDotConfig.GetAppSetting("EncryptDataFiles",
                                                                                   true);

        /// <summary>Set to true to disable data file writing</summary>
        internal static readonly bool DiscardDataFiles = AppDotConfig.GetAppSetting("DiscardDataFiles", false);

        /// <summary>
        /// The chain length limit is the smaller of the setting and one link per 2 MiB of physical
        /// memory. For example, 8 GiB of memory allows at most 4096 links. A MaxPatchChainLength
        /// app setting replaces both.
        /// </summary>
        internal static readonly int MaxChainLength = AppDotConfig.GetAppSetting("MaxPatchChainLength",
                                                                                 Math.Min(SSGlobals.Settings
                                                                                                   .MaxPatchChainLength,
                                                                                          (int) (ComputerInfo.TotalPhysicalMemory /
                                                                                                 (2 * 1024 * 1024))));

        /// <summary>
        /// The setting is in MiB. For example, 64 becomes 67108864 bytes of preallocation step.
        /// </summary>
        private static readonly long preAllocationChunkSize = SSGlobals.Settings
                                                                       .PreAllocationChunkSizeMB
                                                                       * (1024 * 1024);

        #endregion

        #region Fields

        private DataFileHeaderFlags dataFileHeaderFlags;
        private CompressionFormat compression;
        private long dataStartPosition;
        private WrapperStream dataStream;
        private EncryptionAlgorithm encryption;
        private ByteCounterStream fileStream;
        private bool isPatch;
        private bool isPatchWasFaked;
        private DataFileGen1 prePatchData;
        private Thumbprint prePatchThumbprint;
        private long volumeId;
        private Thumbprint thumbprint;
        private byte[] smallFileContent; // when caching in memory
        private int smallFileContentLength;
        private bool binaryPatchesInChain;
        private bool headerWasRead;

        #endregion

        #region Constructors

        private DataFileGen1(CryptoStreamMode mode)
        {
            this.Mode = mode;
        }

        private DataFileGen1(DataIndex dataIndex, InstanceEntry dataIndexEntry, ICollection<DataFileGen1> chain,
                            CancellationToken cancellationToken)
            : this(dataIndex.DataFolder, dataIndex.DataKey, dataIndexEntry.Thumbprint, dataIndexEntry.IsSmallFile,
                   CryptoStreamMode.Read, cancellationToken)
        {
            this.DataIndexEntry = dataIndexEntry;
            var preThumb = dataIndexEntry.PrePatchThumbprint;
            this.VolumeId = dataIndexEntry.VolumeId;

            if (this.IsSmallFile)
            {
                this.SmallFileContainer = dataIndex.SmallFileContainer;
            }

            // The index entry decides the pre-patch link. The shared chain list is passed down so
            // that each recursive link is checked against the ones before it.
            if (!preThumb.IsEmpty)
            {
                // Let the index entry be source of truth for pre-patch link.
                if (chain != null)
                {
                    CheckForPatchLoops(chain, preThumb, this);
                }
                // Links are built eagerly and recursively, so a long chain creates one object for
                // each link right here.
                this.PrePatchData = new DataFileGen1(dataIndex, dataIndex.GetValidEntry(preThumb), chain, this.CancellationToken);
            }
        }

        /// <summary>Initialises a <see cref="DataFileGen1"/> object for reading an existing data file</summary>
        /// <param name="dataIndex">The DataIndex containing the requested entry</param>
        /// <param name="dataIndexEntry">The requested DataIndex entry</param>
        public DataFileGen1(DataIndex dataIndex, InstanceEntry dataIndexEntry)
            : this(dataIndex, dataIndexEntry, new List<DataFileGen1>(), CancellationToken.None) {}

        /// <summary>Initialises a <see cref="DataFileGen1"/> object for reading an existing data file</summary>
        /// <param name="dataIndex">The DataIndex containing the requested entry</param>
        /// <param name="dataIndexEntry">The requested DataIndex entry</param>
        public DataFileGen1(DataIndex dataIndex, InstanceEntry dataIndexEntry, CancellationToken cancellationToken)
            : this(dataIndex, dataIndexEntry, new List<DataFileGen1>(), cancellationToken) {}

        /// <summary>Initialises a <see cref="DataFileGen1"/> object for reading or writing a data file</summary>
        /// <param name="dataFolder">The folder containing the existing or proposed data file</param>
        /// <param name="dataKey">The global data key used to encrypt the file's crypto and unique keys, or null if</param>
        /// <param name="thumbprint">Thumbnail of the file data, used to calculate its name</param>
        /// <param name="isSmallFile">true if the file is a small file, stored inside the container file. 
        /// it is to be encrypted with a custom encryption key</param>
        /// <param name="mode">The mode in which to open the file</param>
        public DataFileGen1(string dataFolder, byte[] dataKey, Thumbprint thumbprint, bool isSmallFile,
                            CryptoStreamMode mode = CryptoStreamMode.Read)
            : this(dataFolder, dataKey, thumbprint, isSmallFile, mode, CancellationToken.None) {}

        /// <summary>Initialises a <see cref="DataFileGen1"/> object for reading or writing a data file</summary>
        /// <param name="dataFolder">The folder containing the existing or proposed data file</param>
        /// <param name="dataKey">The global data key used to encrypt the file's crypto and unique keys, or null if</param>
        /// <param name="thumbprint">Thumbnail of the file data, used to calculate its name</param>
        /// <param name="isSmallFile">true if the file is a small file, stored inside the container file. 
        /// it is to be encrypted with a custom encryption key</param>
        /// <param name="mode">The mode in which to open the file</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public DataFileGen1(string dataFolder, byte[] dataKey, Thumbprint thumbprint, bool isSmallFile,
                            CryptoStreamMode mode, CancellationToken cancellationToken)
        {
            this.CancellationToken = cancellationToken;
            this.DataFolder        = dataFolder;
            if (dataKey != null)
            {
                // A copy of the key is taken because Dispose zero-fills DataKey, which would
                // otherwise wipe the caller's array.
                this.DataKey = dataKey.Range();
            }
            this.Thumbprint   = thumbprint;
            this.IsSmallFile  = isSmallFile;
            this.Mode         = mode;
            this.Initialise();
        }

        #endregion

        #region Properties

        #region Private

        private byte[] DataKey { get; set; }

        /// <summary>The hash from which the file name is calculated</summary>
        public byte[] HashForFileName { get; private set; }

        /// <summary>
        /// The folder containing the data file, or null when <see cref="DataFileSplitter"/> is splitting the file stream
        /// </summary>
        private string DataFolder { get; set; }

        /// <summary>Determines the processing applied to <see cref="DataFileGen1.DataStream"/></summary>
        private CryptoStreamMode Mode { get; set; }

        #endregion

        #region Public

        /// <summary>Gets the file name that this data file will have within its hashed folder structure</summary>
        public string FileName { get { return Storage.GetBucketFileName(this.HashForFileName); } }

        /// <summary>
        /// Gets or sets the thumbnail of the file data, which is used to calculate the DataFileGen1 name as used in the
        /// folder structure
        /// </summary>
        public Thumbprint Thumbprint
        {
            get
            {
                return this.thumbprint;
            }
            set
            {
                this.thumbprint        = value;
                this.HashForFileName = this.thumbprint.GetHashForFileNameOrDefault();
            }
        }

        /// <summary>
        /// Gets or sets the thumbnail of the file against which this file is a patch.
        /// </summary>
        /// <remarks><see cref="PrePatchHashForFileName"/> will be updated when this is set.</remarks>
        public Thumbprint PrePatchThumbprint
        {
            get
            {
                return prePatchThumbprint;
            }
            set
            {
                prePatchThumbprint = value;
                var withPrePatch = !value.IsEmpty;
                this.IsPatch = withPrePatch;
                this.PrePatchHashForFileName = withPrePatch ? this.prePatchThumbprint.GetHashForFileName() : null;
            }
        }

        /// <summary>Gets the full data index entry for this data file, if instantiated from one.</summary>
        public InstanceEntry DataIndexEntry { get; private set; }

        /// <summary>Gets or sets the length of the decrypted data, or SIZE_UNKNOWN</summary>
        /// <remarks>May be set prior to writing, but is always read from file header.</remarks>
        /// <seealso cref="SIZE_UNKNOWN"/>
        public long DataLength { get; set; }

        /// <summary>Gets or sets the CRC-32 of the non-compressed data plus the data file headers</summary>
        /// <remarks>May be set prior to writing, but is always read from file header.</remarks>
        public uint DataCrc { get; set; }

        /// <summary>Optionally set to specify an encryption key for unique data</summary>
        /// <remarks><para>
        /// Defaults to thumbprint hash if null.
        /// </para><para>
        /// May not be used with page signing encryption, which uses the same encryption key for every page.
        /// </para></remarks>
        public byte[] CustomEncryptionKey { get; set; }

        /// <summary>Gets/sets the chunk index metadata for chunked compression formats</summary>
        /// <remarks>May be set prior to writing, but is always read from file header and is created automatically when
        /// reading chunked compression files</remarks>
        public ChunkIndex ChunkIndex { get; set; }

        /// <summary>Stream containing the chunked compression chunk index metadata (to be stored at end of file)</summary>
        /// <remarks>May be set prior to writing, but is always read from file header and is created from
        /// <see cref="ChunkIndex"/> prior to closing a newly written file</remarks>
        public Stream ChunkIndexStream { get; set; }

        /// <summary>Gets or sets a value indicating whether to seek to cover encryption block boundaries when serving 
        /// a read or write stream</summary>
        /// <remarks>May be set prior to reading. No effect when getting a writing stream</remarks>
        public bool DisableSeeking { private get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether seeking is allowed back or forwards through patch chain as a whole
        /// </summary>
        public bool KeepPatchStreamPositionsInSync { private get; set; }

        /// <summary>Gets the encryption algorithm used to protect the file's data</summary>
        public EncryptionAlgorithm Encryption
        {
            get
            {
                // In read mode, reading this property can open the file to load its header. Small
                // files with cached content and write-mode objects skip this.
                if (!this.headerWasRead && this.smallFileContent == null && Mode == CryptoStreamMode.Read)
                {
                    // Header has not been read yet because we haven't refreshed the cached chunk or opened a file stream
                    OpenFileStream(0);
                }

                return encryption;
            }

            private set
            {
                this.encryption = value;
            }
        }

        /// <summary>Gets the header format flags associated with this data file's header.</summary>
        public DataFileHeaderFlags HeaderFlags
        {
            get
            {
                if (!this.headerWasRead && this.smallFileContent == null && Mode == CryptoStreamMode.Read)
                {
                    // Header has not been read yet because we haven't refreshed the cached chunk or opened a file stream
                    OpenFileStream(0);
                }

                return dataFileHeaderFlags;
            }

            private set
            {
                this.dataFileHeaderFlags = value;
            }
        }

        /// <summary>Gets or sets the compression format used on the file's data</summary>
        public CompressionFormat Compression
        {
            get
            {
                if (!this.headerWasRead && this.smallFileContent == null && Mode == CryptoStreamMode.Read)
                {
                    // Header has not been read yet because we haven't refreshed the cached chunk or opened a file stream
                    OpenFileStream(0);
                }

                return compression;
            }
            set
            {
                // Clear extra bits; can be used to store additional info
                this.compression = (CompressionFormat) ((byte) value & 0xEF);
            }
        }

        /// <summary>
        /// Gets whether this file is a patch against a specified pre-patch file
        /// </summary>
        public bool IsPatch
        {
            get
            {
                if (!this.headerWasRead && this.smallFileContent == null && Mode == CryptoStreamMode.Read)
                {
                    // Header has not been read yet because we haven't refreshed the cached chunk or opened a file stream
                    OpenFileStream(0);
                }

                return isPatch;
            }
            private set { this.isPatch = value; }
        }

        /// <summary>If this data file is a patch, this property returns the file name of its pre-patch parent</summary>
        /// <remarks>
        /// <para>This property is not the file name itself, but a byte array thumprint which must be translated using GetFileNameFromHash() first.</para>
        /// </remarks>
        public byte[] PrePatchHashForFileName { get; private set; }

        /// <summary>Retrieves a <see cref="DataFileGen1"/> object relating to this DataFile's pre-patch if this file is a patch.</summary>
        /// <returns>DataFile of a pre-patch file, null if this file is not a patch.</returns>
        public DataFileGen1 PrePatchData
        {
            get
            {
                if (this.prePatchData == null)
                {
                    if (!this.PrePatchThumbprint.IsEmpty)
                    {
                        // Without an index entry, the pre-patch is first looked for by its
                        // calculated name in the same folder, and is assumed to be a large file.
                        this.prePatchData = new DataFileGen1(DataFolder, DataKey, PrePatchThumbprint, false,
                                                            CryptoStreamMode.Read, CancellationToken);
                        this.prePatchData.CalculatePath();
                        if (!Storage.FileSystem.Exists(prePatchData.Path))
                        {
                            logger.Debug("Data index needs to be scanned to find location of {0}",
                                                prePatchData.FileName);
                            prePatchData.Dispose();
                            prePatchData = null;
                        }

                        // Try and retrieve the pre-patch file from the data index, in case it has been moved
                        if (prePatchData == null)
                        {
                            // The index lives in the parent of the data folder. Its entry shows
                            // where the pre-patch file is now, since the file may have been moved
                            // or made small.
                            using (var dataIndex = DataIndex.GetIndex(System.IO.Path.GetDirectoryName(DataFolder), DataKey))
                            {
                                var preEntry = dataIndex.GetEntry(this.PrePatchThumbprint);
                                if (preEntry == null)
                                {
                                    // A patch whose pre-patch cannot be located cannot be rebuilt,
                                    // so the whole chain fails here.
                                    throw new InvalidOperationException(
                                        string.Format(
                                            Resources
                                                .Unable_to_retrieve_information_for_patch_chain_ending_in_x,
                                            this.PrePatchThumbprint.GetFileName()));
                                }
                                logger.Debug("Re-linked patch from {0} to {1}",
                                                    this.PrePatchThumbprint.ToShortString(true),
                                                    preEntry.Thumbprint.ToShortString(true));
                                this.prePatchData = new DataFileGen1(dataIndex, preEntry, CancellationToken);
                            }
                        }
                    }
                }

                return this.prePatchData;
            }
            
            private set
            {
                this.prePatchData = value;
                // Setting the link also sets PrePatchThumbprint, and through it IsPatch and the
                // pre-patch file name hash.
                this.PrePatchThumbprint = prePatchData != null ? this.prePatchData.Thumbprint : Thumbprint.Empty;

                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Data file with {0}: Pre-Patch set to {1}",
                                        this.Thumbprint.ToShortString(true),
                                        this.PrePatchThumbprint.ToShortString(true));
                }
            }
        }

        /// <summary>Retrieves the base (i.e. non-pre-patch) <see cref="DataFileGen1"/> object in a patch chain</summary>
        /// <returns>The data file at the end of the applicable patch chain</returns>
        public DataFileGen1 BaseData
        {
            get
            {
                return this.Chain.Last();
            }
        }

        /// <summary>
        /// Gets an <see cref="IEnumerable{DataFileGen1}"/> by which to enumerate all of the files in this data file's 
        /// patch chain, from this data file through all pre-patch files to the base full file.
        /// </summary>
        /// <remarks><para>If patches reference legacy files, the chain must be enumerated by index instead, since the
        /// patch file name cannot be calculated from legacy thumbprints.
        /// </para></remarks>
        public IEnumerable<DataFileGen1> Chain
        {
            get
            {
                // This is evaluated lazily, and each step may open or look up the next pre-patch.
                // Chain loops are only caught where CheckForPatchLoops is called.
                for (var file = this; file != null; file = file.PrePatchData)
                {
                    yield return file;
                }
            }
        }

        /// <summary>Gets a value indicating the full path to the file.</summary>
        public string Path { get; set; }

        /// <summary>This string value is automatically appended to <see cref="Path"/> at the very last moment before
        /// opening it</summary>
        /// <remarks>This is used to keep track of patched data files when the patch chain could not match up.</remarks>
        public string PathSuffix { private get; set; }

        /// <summary>Gets or sets the small file offset within its container</summary>
        public long VolumeId
        {
            get
            {
                return volumeId;
            }
            set
            {
                volumeId = value;
            }
        }

        /// <summary>Gets a value indicating whether or not this entry is a virtual small file.</summary>
        /// <remarks>When true, uses a custom encryption, stored inside the small files container with
        /// <see cref="volumeId"/> for location, instead of its own file</remarks>
        public bool IsSmallFile { get; private set; }

        internal SmallFileContainer SmallFileContainer { private get; set; }

        public CancellationToken CancellationToken { get; set; }

        public bool AsyncStreamsEnabled { get; set; }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>Resynchronises this data file with its current definition in the index</summary>
        public void SyncWithDataIndexEntry(DataIndex dataIndex)
        {
            try
            {
                var entry = this.DataIndexEntry;
                if (entry == null)
                {
                    return;
                }

                // Nothing is closed when the entry still matches the object, so open streams
                // survive.
                if (entry.IsSmallFile == this.IsSmallFile && entry.VolumeId == this.VolumeId &&
                    entry.PrePatchThumbprint == this.PrePatchThumbprint)
                {
                    return;
                }

                logger.Trace("Updating file chain from IsSmall={0}, VolumeId={1}, PrePatch={2} to {3}",
                             this.IsSmallFile, this.VolumeId, this.PrePatchThumbprint, entry);

                this.IsSmallFile = entry.IsSmallFile;
                this.VolumeId = entry.VolumeId;
                this.SmallFileContainer = this.IsSmallFile ? dataIndex.SmallFileContainer : null;
                // A change in location invalidates any open stream and cached small-file bytes.
                this.Close();
                this.smallFileContent = null;

                if (entry.PrePatchThumbprint == this.PrePatchThumbprint)
                {
                    return;
                }

                // The old pre-patch chain is disposed before a new one is built, so that its files
                // and keys are not left open.
                if (this.prePatchData != null)
                {
                    this.prePatchData.DisposeChain();
                    this.prePatchData = null;
                }

                this.PrePatchData = entry.PrePatchThumbprint.IsEmpty
                                        ? null
                                        : new DataFileGen1(dataIndex, dataIndex.GetValidEntry(entry.PrePatchThumbprint),
                                                           this.CancellationToken);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Exception while syncing with data index entry: " + ex.Message);
            }
        }

        /// <summary>Resynchronises all links in the patch chain based on current datafile definitions in the index</summary>
        public void SyncChainWithDataIndexEntry(DataIndex dataIndex)
        {
            // PrePatchData is read again after each sync, so the walk follows the new links.
            for (var dataFile = this; dataFile != null; dataFile = dataFile.PrePatchData)
            {
                dataFile.SyncWithDataIndexEntry(dataIndex);
            }
        }

        /// <summary>Exports the patch chain for a file from data folder to a global folder</summary>
        /// <param name="dataDir">The data folder</param>
        /// <param name="globalDir">The global folder</param>
        /// <param name="fileName">The file name of the first file in the chain to export.</param>
        /// <returns>Returns true if this file was an orphan, or had at least one orphan parent.</returns>
        /// <remarks>If <paramref name="fileName"/> is a small file index, links will also be exported as small files to
        /// <paramref name="globalDir"/> as necessary, otherwise they will be copied to disk as files</remarks>
        public static bool ExportChain(string dataDir, string globalDir, string fileName)
        {
            return ImportChain(dataDir, globalDir, fileName, null, false, true, true);
        }

        public static bool ExportChain(string dataDir, string globalDir, string fileName,
                        List<byte[]> importedFileNameHashes, bool deleteCorruptChains, bool stopIfTargetLinkExists,
                        bool checkIfTargetLinkExists)
        {
            return ImportChain(dataDir, globalDir, fileName, importedFileNameHashes, deleteCorruptChains, stopIfTargetLinkExists, checkIfTargetLinkExists);
        }

        /// <summary>Imports all files in a patch chain from a source folder into a data folder</summary>
        /// <param name="sourceDir">The data folder to import from</param>
        /// <param name="targetDir">The data folder to import to</param>
        /// <param name="fileName">The file name of the first file in the chain to export.</param>
        /// <returns>Returns true if this file was an orphan, or had at least one orphan parent.</returns>
        /// <remarks>If <paramref name="fileName"/> is a small file index, links will also be imported as small files to
        /// <paramref name="targetDir"/> as necessary, unless they already exist as full files, or otherwise they will 
        /// be copied to disk</remarks>
        public static bool ImportChain(string sourceDir, string targetDir, string fileName)
        {
            return ImportChain(sourceDir, targetDir, fileName, null, true, true, true);
        }

        /// <summary>
        /// Links (or copies) the files of a patch chain, from the named file down to its base, from a
        /// source folder into a target folder; with checkIfTargetLinkExists a link already in the
        /// target is not linked again, and with stopIfTargetLinkExists the walk ends there. A link
        /// missing from the source makes the chain an orphan: nothing is imported, and with
        /// deleteCorruptChains the chain's files are deleted from the source.
        /// </summary>
        /// <returns>True if the chain was an orphan.</returns>
        private static bool ImportChain(string sourceDir, string targetDir, string fileName, List<byte[]> importedFileNameHashes,
                        bool deleteCorruptChains, bool stopIfTargetLinkExists, bool checkIfTargetLinkExists)
        {
            var chain = new List<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (string link = fileName; link != null && visited.Add(link); )
            {
                string source = Formatting.CombinePath(sourceDir, link);
                if (!Storage.FileSystem.Exists(source))
                {
                    if (deleteCorruptChains)
                    {
                        DeleteFiles(sourceDir, visited.Where(name => name != link).Select(name => Storage.GetHashFromBucketFileName(name, true)));
                    }

                    return true;
                }

                if (checkIfTargetLinkExists && Storage.FileSystem.Exists(Formatting.CombinePath(targetDir, link)))
                {
                    if (stopIfTargetLinkExists)
                    {
                        break;
                    }
                }
                else
                {
                    chain.Add(link);
                }

                link = GetPrePatchNameForFile(source);
            }

            foreach (string link in chain)
            {
                string target = Formatting.CombinePath(targetDir, link);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                if (!Storage.FileSystem.CreateHardLink(Formatting.CombinePath(sourceDir, link), target))
                {
                    Storage.CopyFile(Formatting.CombinePath(sourceDir, link), target);
                }

                importedFileNameHashes?.Add(Storage.GetHashFromBucketFileName(link, true));
            }

            return false;
        }

        private static void DeleteFiles(string directory, IEnumerable<byte[]> fileNameHashes)
        {
            foreach (var fileNameHash in fileNameHashes)
            {
                var fileName = Storage.GetBucketFileName(fileNameHash);
                Storage.DeleteFile(Formatting.CombinePath(directory, fileName), true);
            }
        }

        /// <summary>Gets the name of the pre-patch file for a pathed data file,
        /// and determines if it is a patch at all.</summary>
        /// <param name="path">The full path to the file named with the hash name.</param>
        /// <returns>Returns a non-empty string if this file is a patch, or null if this file is not a patch</returns>
        public static string GetPrePatchNameForFile(string path)
        {
            var bytes = GetPrePatchHashForFile(path);

            if (bytes == null)
            {
                return null;
            }

            return Storage.GetBucketFileName(bytes);
        }

        /// <summary>Gets the pre-patch file hash for the given path, and determines if it is a patch at all.</summary>
        /// <param name="path">The full path to the file.</param>
        /// <returns>Returns a non-empty string if this file is a patch, or null if this file is not a patch</returns>
        public static byte[] GetPrePatchHashForFile(string path)
        {
            if (!Storage.FileSystem.Exists(path))
            {
                return null;
            }
            return GetPrePatchHashForExistingFile(path);
        }

        /// <summary>Gets the pre-patch file hash for the given path without checking the file exists, and determines if
        /// it is a patch at all.</summary>
        /// <param name="path">The full path to the file.</param>
        /// <returns>Returns a non-empty string if this file is a patch, or null if this file is not a patch</returns>
        public static byte[] GetPrePatchHashForExistingFile(string path)
        {
            using (var dataFileHandle = Storage.ReadUncachedFile(path))
            {
                using (var dataFile = new DataFileGen1(CryptoStreamMode.Read))
                {
                    try
                    {
                        dataFile.ReadUnencryptedHeaderFromStream(dataFileHandle);
                    }
                    catch (InvalidDataException)
                    {
                        return null;
                    }
                    catch (LegacyFileException)
                    {
                        return null;
                    }
                    // A full file returns null even though the header was read.
                    return dataFile.IsPatch ? dataFile.PrePatchHashForFileName : null;
                }
            }
        }

        /// <summary>Indicates if the state of a data file stream suggests its data can be globally stored</summary>
        /// <param name="data">The data file data or stream</param>
        /// <returns>true if this data file can be stored in the global file system.</returns>
        public static bool QualifiesForGlobalStorage(Stream data)
        {
            using (var dataFile = new DataFileGen1(CryptoStreamMode.Read))
            {
                try
                {
                    dataFile.ReadUnencryptedHeaderFromStream(data);
                }
                catch (LegacyFileException)
                {
                    return false;
                }
                catch (InvalidDataException)
                {
                    return false;
                }
                if (!dataFile.IsPatch)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Indicates if the state of a physical data file indicates that it is actually, and really, a patch.</summary>
        /// <param name="filePath">The data file to check again; must exist.</param>
        /// <param name="prePatchHash">The pre-patch file hash, or null if the file is not a patch</param>
        /// <returns>returns true if this file really is a patch file; false if it is a full file</returns>
        public static bool IsPatchFile(string filePath, out byte[] prePatchHash)
        {
            if (!Storage.FileSystem.Exists(filePath))
            {
                // The path is included in the message.
                throw new ArgumentException(string.Format("File does not exist: {0}", filePath), "filePath");
            }

            using (var dataFileHandle = Storage.ReadFile(filePath, FileShare.ReadWrite))
            {
                using (var dataFile = new DataFileGen1(CryptoStreamMode.Read))
                {
                    try
                    {
                        dataFile.ReadUnencryptedHeaderFromStream(dataFileHandle);
                    }
                    catch (LegacyFileException)
                    {
                        prePatchHash = null;
                        return false;
                    }
                    catch (InvalidDataException)
                    {
                        prePatchHash = null;
                        return false;
                    }
                    if (dataFile.IsPatch)
                    {
                        prePatchHash = dataFile.PrePatchHashForFileName;
                        return true;
                    }
                }
            }
        
            prePatchHash = null;
            return false;
        }

        /// <summary>Determines the true data file type by verifying the actual file header on disk</summary>
        /// <remarks>This is used either to verify the data file type, or if we aren't certain it is a patch, to
        /// redetect it because its predecessor may have been deleted since (as this impacts on how we need to
        /// process the file)</remarks>
        public static bool? VerifyFileOnDiskIsPatch(string dataFolder, byte[] dataKey, Thumbprint thumbprint,
                                                    bool isSmallFile, long volumeId, CancellationToken cancellationToken)
        {
            try
            {
                using (var dataFile = new DataFileGen1(dataFolder, dataKey, thumbprint, isSmallFile,
                                                        CryptoStreamMode.Read, cancellationToken))
                {
                    dataFile.VolumeId = volumeId;

                    // A legacy patch has no header flag. It can only be detected from the
                    // signature of the decompressed content.
                    if (thumbprint.IsLegacyFormat)
                    {
                        // Legacy thumbprint means it might be a legacy patch file, but not an A5 patch file.
                        // Therefore to check for this we need to decompress it and check for a .NET Patch signature.
                        return BasePatchStream.VerifyPatchFileSignature(dataFile.GetDecompressedDataStream());
                    }

                    // This will tell us what the headers say
                    return dataFile.IsPatch;
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Exception while checking patch file signature: " + ex.Message);
                return null;
            }
        }

        /// <summary>Opens the underlying file stream and reads its header</summary>
        public void Open()
        {
            OpenFileStream(0);
        }

        #endregion

        #region Internal methods

        private void OpenFileStream(long resumePosition)
        {
            if (this.fileStream != null)
            {
                return;
            }

            // Small files have no path of their own. Their bytes come from the container.
            if (!IsSmallFile)
            {
                CalculatePath();
                // Without a data folder no path can be calculated, and the file is left unopened.
                if (Path == null)
                {
                    return;
                }
            }

            switch (Mode)
            {
                case CryptoStreamMode.Read:
                    try
                    {
                        OpenFileStreamForReading();
                    }
                    catch (LegacyFileException)
                    {
                        // Legacy files have no header; treat the whole file as Blowfish encrypted data
                        this.fileStream.Position = 0;
                        this.DataLength = this.fileStream.Length;
                        this.Encryption = EncryptionAlgorithm.Blowfish;
                        this.Compression = CompressionFormat.Generic;
                        this.headerWasRead = true;
                    }
                    break;

                case CryptoStreamMode.Write:
                    OpenFileStreamForWriting(resumePosition);
                    break;
            }
        }

        internal void CalculatePath()
        {
            // The path is only derived once. A path set beforehand, or set on an earlier call, is
            // kept, and PathSuffix is added only at this point.
            if (Path.IsNullOrEmpty() && DataFolder != null)
            {
                this.Path = Formatting.CombinePath(DataFolder, FileName) + PathSuffix;
            }
        }

        #endregion

        #region File reading members

        /// <summary>Gets a readable stream of the decrypted data contained in the file</summary>
        public WrapperStream GetDataStreamForReading()
        {
            if (Mode != CryptoStreamMode.Read)
            {
                throw new InvalidOperationException(Resources.Data_file_must_be_in_read_mode);
            }

            // The stream is built once and returned again on later calls, which means a second
            // caller shares its position.
            if (this.dataStream != null)
            {
                return this.dataStream;
            }

            OpenFileStream(0);

            // Find the chunk index if it's at the end of the file
            if (ChunkIndexAtEnd && !DisableSeeking)
            {
                var oldstreampos = fileStream.Position;
                // The last 8 bytes hold the length of the chunk index, which sits just before
                // them.
                fileStream.Seek(-8, SeekOrigin.End);
                var indexReversePos = fileStream.ReadInt64();
                // The length has to be positive and must leave room for the 8-byte trailer.
                // Otherwise the flag is cleared and the file is read without an index.
                if (indexReversePos > 0 && indexReversePos < fileStream.Length - 8)
                {
                    fileStream.Seek(-8 - indexReversePos, SeekOrigin.End);
                    this.ChunkIndex = new ChunkIndex();
                    this.ChunkIndex.LoadFromStreamGen1(fileStream);
                }
                else
                {
                    logger.Warn("Invalid ChunkIndexAtEnd flag for {0}", this.FileName);
                    ChunkIndexAtEnd = false;
                    ChunkIndex = null;
                }
                // Seek back (reads at end of ReadSegmentHeaders call are sequential)
                fileStream.SeekExactly(oldstreampos);
            }

            long decryptedLength, encryptedLength;
            CalcEncryptedLength(out decryptedLength, out encryptedLength);

            // The stored length limits reads only when encryption adds bytes. With equal lengths
            // the file stream is used as is.
            this.dataStream = decryptedLength >= encryptedLength
                                ? fileStream
                                : new SegmentStream(fileStream, encryptedLength, false);

            // The custom key takes the place of the thumbprint hash for both the pre-patch block
            // and the data.
            var key = this.CustomEncryptionKey ?? Thumbprint.Hash;
            switch (this.Encryption)
            {
                case EncryptionAlgorithm.None:
                    if (isPatch)
                    {
                        // Unencrypted patches store their pre-patch thumbprint AES-encrypted in a
                        // length-prefixed block at the start of the data.
                        var preHashBytes = dataStream.ReadBytes(SegmentHeaderFormat.UInt8);

                        if (preHashBytes.Length != 0)
                        {
                            this.PrePatchThumbprint =
                                (Thumbprint)(preHashBytes.DecryptWithAes(key, CipherMode.CBC, PaddingMode.PKCS7));
                        }
                        else
                        {
                            this.PrePatchThumbprint = Thumbprint.Empty;
                        }

                        ValidatePrePatchData();
                    }

                    this.dataStartPosition = this.dataStream.Position;

                    // Size of the decrypted data is usually known, or is -1 for reading an entire stream
                    this.dataStream = new SegmentStream(this.dataStream, this.DataLength, false);
                    break;

                case EncryptionAlgorithm.Blowfish:
                    this.dataStartPosition = this.fileStream.Position;
                    this.dataStream =
                        this.dataStream.DecryptWithBlowfish(this.DataKey, this.CipherMode, false).Buffer();
                    break;

                case EncryptionAlgorithm.Aes:
                    if (this.AsyncStreamsEnabled && this.DataLength > 0 && !this.IsSmallFile)
                    {
                        // Read-ahead only happens for large AES files of known length that have
                        // async streams enabled.
                        this.dataStream = this.dataStream.AsyncRead(CancellationToken, false, this.DataLength, false);
                    }

                    this.dataStream = this.dataStream.DecryptWithAes(key, this.CipherMode, false);

                    if (decryptedLength > 0)
                    {
                        // The decrypted length is known from the header, so the AES stream is cut
                        // to it and padding is never read as data.
                        this.dataStream.SetLength(decryptedLength);
                    }
                    // A wrong key gives random bytes, so a signature mismatch is reported as a key
                    // error.
                    if (this.dataStream.ReadUInt64() != SIGNATURE)
                    {
                        throw new InvalidDataException(
                            Resources.Invalid_encryption_key_for_file + this.Thumbprint.GetFileName());
                    }

                    this.LoadProperties(this.dataStream);
                    this.dataStartPosition = this.dataStream.Position;

                    if (this.DataLength >= 0)
                    {
                        // will dispose segmentstream
                        var segmentStream = new SegmentStream(this.dataStream, this.DataLength, false)
                                            {
                                                OnClose = (stream) =>
                                                          {
                                                              this.dataStream = null;
                                                              return;
                                                          },
                                            };

                        //using async wrapper to prepare for next read ahead
                        this.dataStream = AsyncStreamsEnabled 
                                        ? segmentStream.AsyncRead(CancellationToken, false, this.DataLength, true)
                                        : segmentStream.Buffer();
                    }
                    break;

                default:
                    throw new InvalidOperationException(Resources.Unknown_data_file_encryption);
            }

            return this.dataStream;
        }

        private CipherMode CipherMode
        {
            get
            {
                return HeaderFlags.HasFlag(DataFileHeaderFlags.CipherModeCBC)
                           ? CipherMode.CBC
                           : CipherMode.ECB;
            }
            set
            {
                if (value == CipherMode.CBC)
                {
                    dataFileHeaderFlags |= DataFileHeaderFlags.CipherModeCBC;
                }
            }
        }

        /// <summary>Gets or sets whether or not the file has a chunk index at the end of its file stream</summary>
        /// <remarks>Setting this to true will make it reserve 8 bytes at the end of the file, in which the
        /// index's location from the end of the file must be written. Should only be set before getting a writing
        /// stream, or after the resulting stream has been closed.</remarks>
        internal bool ChunkIndexAtEnd
        {
            get
            {
                return HeaderFlags.HasFlag(DataFileHeaderFlags.ChunkIndexAtEnd);
            }
            set
            {
                if (value)
                {
                    dataFileHeaderFlags |= DataFileHeaderFlags.ChunkIndexAtEnd;
                }
                else
                {
                    dataFileHeaderFlags &= ~DataFileHeaderFlags.ChunkIndexAtEnd;
                }
            }
        }

        public bool BinaryPatchesInChain { get { return binaryPatchesInChain; } }

        /// <summary>
        /// Gets a readable stream allowing access to the file's decompressed and decrypted data in this and its
        /// <see cref="PrePatchData"/>, if applicable.
        /// </summary>
        /// <returns>A stream the reads (and seeks) the target data file, using any applicable pre-patch files</returns>
        /// <remarks>Streaming through multiple pre-patch files may not be possible if chunked compression is used.</remarks>
        public WrapperStream GetResultingDataStream()
        {
            CompressionFormat destinationFormat;
            return this.GetResultingDataStream(false, out destinationFormat);
        }

        public WrapperStream GetResultingDataStream(bool leaveCompressed, out CompressionFormat compressionFormat)
        {
            return this.GetResultingDataStream(leaveCompressed, out compressionFormat, null);
        }
        
        /// <summary>Iterate through each link in the whole chain and execute a custom method for trace purposes.</summary>
        /// <remarks><para>The patch chain is generally iterated in reverse order.</para></remarks>
        public void GetStreamsForAllLinksInChain(Func<DataFileGen1, Stream, WrapperStream> linkAction)
        {
            CompressionFormat compressionFormat;
            this.GetResultingDataStream(false, out compressionFormat, linkAction);
        }

        private WrapperStream GetResultingDataStream(bool leaveCompressed, out CompressionFormat compressionFormat,
                                                     Func<DataFileGen1, Stream, WrapperStream> linkAction)
        {
            try
            {
                // Start by retrieving the actual data stream for this file
                var thisDataStream = GetDataStreamForReading();
                // Only the first links of a chain get async read-ahead. Links past this count are
                // read synchronously.
                var asyncStreamCount = SSGlobals.Settings.MaxAsyncStreamsPerChain;

                // Build up a stack of all the patch files in this chain
                var streamStack = new List<DataFileGen1>(16);

                var current = this;
                while (current.PrePatchData != null)
                {
                    // Each link is checked against the links already collected, before the next
                    // pre-patch is opened.
                    DataFileGen1.CheckForPatchLoops(streamStack, current.PrePatchData.Thumbprint, current);

                    current = current.PrePatchData;

                    current.AsyncStreamsEnabled  = AsyncStreamsEnabled && !(streamStack.Count > asyncStreamCount);
                    current.DisableSeeking = DisableSeeking;
                    current.KeepPatchStreamPositionsInSync = KeepPatchStreamPositionsInSync;
                    current.GetDataStreamForReading();
                }

                streamStack.Add(current);

                // If target file is compressed, the patch chain contains only one file, and the caller has requested
                // to skip decompression, clean up and return the original stream with any necessary header skipped
                if (leaveCompressed && streamStack.Count == 1)
                {
                    // Assume compression if it's undefined; not safe to decompress band-new compression formats.
                    compressionFormat = Compression;
                    if (compressionFormat == CompressionFormat.Undefined)
                    {
                        // An undefined format is found by reading the signature. The format found
                        // is returned, and the stream is moved back so it still starts with the
                        // four signature bytes.
                        var signature = thisDataStream.ReadInt32();
                        var determinedCompressionFormat = signature.SignatureToFormat();
                        if (determinedCompressionFormat == CompressionFormat.Undefined)
                        {
                            throw new InvalidDataException(
                                string.Format("Unknown compression signature {0}",
                                                         signature.ToString("x8")));
                        }
                        compressionFormat = determinedCompressionFormat;
                        thisDataStream.Seek(-4, SeekOrigin.Current);
                    }

                    thisDataStream = AsyncStreamsEnabled
                                         ? thisDataStream.AsyncRead(CancellationToken, false, DataLength, true)
                                         : thisDataStream.Buffer();

                    return thisDataStream;
                }

                // Now go through them in reverse order, decompressing each behind an inter-thread-safe buffer stream
                // and applying patches to each with another inter-thread-safe buffer stream in between
                streamStack.Reverse();

                compressionFormat = CompressionFormat.Undefined;

                current = streamStack[0];
                thisDataStream = current.GetDecompressedDataStream();
                for (var i = 1; i < streamStack.Count; i++)
                {
                    thisDataStream = WrapStreamInBuffer(thisDataStream, current, linkAction);

                    current = streamStack[i];

                    var size = current.Thumbprint.Size;

                    try
                    {
                        var preData = current.PrePatchData;
                        if (preData != null)
                        {
                            current.DisableSeeking = preData.DisableSeeking;
                            current.KeepPatchStreamPositionsInSync = preData.KeepPatchStreamPositionsInSync;
                        }
                        var oldDataStream = current.GetDecompressedDataStream();

                        var oldChunked = oldDataStream as ChunkedDecompressionStreamGen1;
                        // A chunked patch stream that may need its parent reads unchanged chunks
                        // from the stream below, and none of the patch algorithms are used.
                        if (oldChunked != null && oldChunked.ParentMayBeRequired)
                        {
                            // This is the most efficiant way to patch chunked index streams because the stream can
                            // recycle the previous chunks when they are skipped. Only the chunks of the previous
                            // pre patch map will be in memory.
                            oldChunked.ParentStream = thisDataStream;
                            oldChunked.KeepOldStreamPositionInSync = this.KeepPatchStreamPositionsInSync;
                            thisDataStream = oldChunked;
                        }
                        else if (current.isPatchWasFaked)
                        {
                            // A faked patch is only valid in sync mode. The result is cut to the
                            // thumbprint size so that both streams keep the same length.
                            if (KeepPatchStreamPositionsInSync)
                            {
                                // Must ensure the patch length is equal to the base length since apply operation cannot know
                                // when stream branching occurs.
                                thisDataStream =
                                    new SegmentStream(
                                        new PositionSyncStream(thisDataStream, oldDataStream, false), current.Thumbprint.Size, false);
                            }
                            else throw new InvalidOperationException("Unexpected patch chain state");
                        }
                        else
                        {
                            // Cannot use patch streams in seek mode until position can be wrapped to handle
                            // immediate length requests after opening the stream e.g. when unwrapping the tarball stream when size is negative.
                            current.DisableSeeking = true;
                            var patchStream = BasePatchStream.GetResultingStream(thisDataStream, oldDataStream);

                            if (patchStream is BinaryPatchStream)
                            {
                                binaryPatchesInChain = true;
                                current.binaryPatchesInChain = true;
                            }

                            patchStream.KeepOldStreamPositionInSync = KeepPatchStreamPositionsInSync;
                            patchStream.Context = current;
                            thisDataStream = new WrapperStream(patchStream, false);
                        }
                        // Each stage is given the size from the current link's thumbprint.
                        thisDataStream.SetLength(size);
                    }
                    catch (InvalidPatchFileException invalidPatchEx)
                    {
                        logger.Debug(invalidPatchEx,
                                            "Invalid patch file encountered; attempting to use it as a full file: " +
                                            current.FileName);

                        // Save the key ready for next read.
                        var dataKey = current.DataKey != null ? current.DataKey.Range() : null;

                        // Ignore the pre-patch hash because it was an invalid patch file
                        current.PrePatchThumbprint = Thumbprint.Empty;
                        current.Close();

                        // Clean up, which could wipe the keys meant for use by Close().
                        current.DataKey = dataKey;

                        // Must throw away changes made so far for the chain, because we're going to restart it from this file as it is full.
                        thisDataStream.Dispose();

                        // Re-open the current (full) data file and set up a decompressed data stream for it.
                        thisDataStream = current.GetDecompressedDataStream();
                    }
                }
                thisDataStream = WrapStreamInBuffer(thisDataStream, this, linkAction);

                return thisDataStream;
            }
            catch (Exception ex)
            {
                if (this.fileStream != null)
                {
                    this.fileStream.Dispose();
                    this.fileStream = null;
                }

                var startMsg = Resources.Unable_to_get_data_stream_for_;
                // A message that already carries the prefix has been wrapped once, so it is
                // rethrown unchanged to avoid nesting the prefix.
                if (ex.Message.StartsWith(startMsg))
                    throw;

                Exception newEx;
                try
                {
                    // The exception is rebuilt with the same type and the file name added. A type
                    // without a (string, Exception) constructor falls back to a plain rethrow.
                    newEx = (Exception) Activator.CreateInstance(ex.GetType(), startMsg + this.Thumbprint.GetFileName() + ": " + ex.Message, ex);
                }
                catch (Exception)
                {
                    newEx = null;
                }

                if (newEx != null)
                    throw newEx;
                else
                    throw;
            }
        }

        private WrapperStream WrapStreamInBuffer(Stream stream, DataFileGen1 dataFile,
                                                 Func<DataFileGen1, Stream, WrapperStream> linkAction)
        {
            var wrapper =
                AsyncStreamsEnabled && !KeepPatchStreamPositionsInSync
                    ? stream.AsyncRead(CancellationToken, false, dataFile.Thumbprint.Size, true)
                    : stream.Buffer();
            var async = wrapper as AsyncReadStream;
            if (async != null)
            {
                // Seek all over the shop for the end of the stream while patching
                async.AllowSeeking = !dataFile.DisableSeeking && !(stream is BasePatchStream);
            }
            return linkAction == null ? wrapper : linkAction(dataFile, wrapper);
        }

        #endregion

        #region File Writing Members

        /// <summary>Gets a writable stream used to encrypt and write datastream to the file.</summary>
        /// <param name="resumePosition">If this is greater than zero, the file will be set up such that the stream 
        /// begins writing at that position in the compressed, encrypted stream. Only permitted if the compression routine 
        /// satisfies ICanResume.</param>
        public Stream GetDataStreamForWriting(long resumePosition = 0)
        {
            if (Mode != CryptoStreamMode.Write)
            {
                throw new InvalidOperationException(Resources.Data_file_must_be_in_write_mode);
            }

            if (dataStream != null)
            {
                return dataStream;
            }

            // Whether or not we need to calculate the CRC
            var calcCrc = DataCrc == 0;

            // Whether or not we need to calculate the length
            var calcLength = Thumbprint.HashType != ThumbprintHash.Legacy && (DataLength == 0 || calcCrc);

            OpenFileStream(resumePosition);

            var key = CustomEncryptionKey ?? Thumbprint.Hash;
            switch (Encryption)
            {
                case EncryptionAlgorithm.None:
                    byte[] preHashStreamBytes = null;
                    if (resumePosition > 0)
                    {
                        // If data file header already includes the pre-patch data offset marker
                        if (PrePatchThumbprint.IsEmpty && PrePatchHashForFileName != null)
                        {
                            preHashStreamBytes = fileStream.ReadBytes(SegmentHeaderFormat.UInt8);
                            if (preHashStreamBytes.Length != 0)
                            {
                                PrePatchThumbprint =
                                    (Thumbprint)(preHashStreamBytes.DecryptWithAes(key, CipherMode.CBC, PaddingMode.PKCS7));
                            }
                            else
                            {
                                PrePatchThumbprint = Thumbprint.Empty;
                            }
                        }
                    }

                    dataStartPosition = fileStream.Position;
                    if (!PrePatchThumbprint.IsEmpty && preHashStreamBytes == null)
                    {
                        preHashStreamBytes = PrePatchThumbprint.Value.EncryptWithAes(key, CipherMode.CBC, PaddingMode.PKCS7);

                        // Add 1 byte for the start index and same quantity for the hash
                        dataStartPosition += 1 + preHashStreamBytes.Length;
                    }

                    // On resume the existing pre-patch block is skipped, not rewritten.
                    // resumePosition counts bytes from the start of the data.
                    if (resumePosition > 0)
                    {
                        var newPosition = dataStartPosition + resumePosition;
                        if (fileStream.Seek(newPosition, SeekOrigin.Begin) != newPosition)
                            throw new InvalidOperationException(Resources
                                                                         .Unable_to_seek_to_correct_file_resume_position);
                    }
                    else if (preHashStreamBytes != null && preHashStreamBytes.Length > 0)
                    {
                        // Need to write the length of this array 
                        fileStream.WriteByte((byte) preHashStreamBytes.Length);
                        fileStream.Write(preHashStreamBytes);
                    }

                    if (!IsSmallFile)
                    {
                        dataStream = fileStream.AsyncWrite(calcLength, -1, false);
                    }
                    else
                    {
                        // Small files: the whole stream is appended in one go when the file stream closes
                        dataStream = fileStream;
                        if (calcLength)
                        {
                            dataStream = dataStream.DoNotClose();
                        }
                    }

                    break;

                case EncryptionAlgorithm.Blowfish:
                    this.dataStream = this.fileStream.EncryptWithBlowfish(this.DataKey, this.CipherMode, calcLength);
                    if (resumePosition > 0 && this.dataStream.Seek(resumePosition, SeekOrigin.Begin) != resumePosition)
                        throw new InvalidOperationException(Resources.Unable_to_seek_to_correct_file_resume_position);
                    this.dataStream = this.dataStream.Buffer();
                    break;

                case EncryptionAlgorithm.Aes:
                    if (resumePosition > 0)
                    {
                        // AES streams can only be entered at block boundaries, so resumePosition
                        // must be a multiple of 16.
                        if (resumePosition % 16 != 0)
                            throw new InvalidOperationException(Resources.Data_files_can_only_be_resumed_on_encryption_block_boundaries__every_16_bytes);
                        this.dataStream = this.fileStream.EncryptWithAes(key, this.CipherMode, calcLength);
                        // A second, read-only view of the encrypted stream recovers the signature
                        // and properties, which gives the data start. leaveOpen keeps fileStream
                        // alive for the writer.
                        using (var readStream = this.fileStream.DecryptWithAes(key, this.CipherMode, leaveOpen: true))
                        {
                            if (readStream.ReadUInt64() != SIGNATURE)
                                throw new InvalidDataException(Resources.Invalid_data_file_encryption_key);
                            LoadProperties(readStream);
                            this.dataStartPosition = readStream.Position;
                        }
                        var newPosition = this.dataStartPosition + resumePosition;
                        if (this.dataStream.Seek(newPosition, SeekOrigin.Begin) != newPosition)
                            throw new InvalidOperationException(Resources.Unable_to_seek_to_correct_file_resume_position);
                        this.dataStream = this.dataStream.Buffer();
                    }
                    else
                    {
                        if (IsSmallFile)
                        {
                            this.dataStream = this.fileStream.EncryptWithAes(key, this.CipherMode, calcLength);
                        }
                        else
                        {
                            var lengthEstimate = DataLength > 0 ? DataLength : -1;

                            this.dataStream = this.fileStream;

                            // An extra crypto flush is only needed when counting the length over a
                            // stream that is not already an AsyncStream.
                            var needIntermediaryCryptoFlush = calcLength 
                                                             && !(dataStream is AsyncStream);

                            // Write stream as encrypted data in pages, with padding
                            this.dataStream = this.dataStream
                                                  .EncryptWithAes(key, this.CipherMode, needIntermediaryCryptoFlush)
                                                  .AsyncWrite(false, lengthEstimate, false);
                        }

                        // This block will be padded out to 16 bytes when written to disk
                        this.dataStream.WriteUInt64(SIGNATURE);

                        SaveProperties(this.dataStream, false);
                    }

                    break;

                default:
                    throw new InvalidOperationException(Resources.Unknown_data_file_encryption);
            }

            if (calcLength)
            {
                if (calcCrc || logger.IsTraceEnabled)
                {
                    var crcStream = new CrcStream(dataStream, false);
                    // A CRC that was supplied but will be recalculated seeds the CRC stream. Since
                    // calcCrc is only true when DataCrc is zero, this branch never runs with the
                    // current values.
                    if (DataCrc != 0 && calcCrc)
                    {
                        crcStream.Crc = DataCrc;
                    }
                    dataStream = crcStream;
                }

                // When the counting stream closes, ByteCounterClosed sets DataLength to the byte count,
                // stores the CRC, then writes the chunk index and the final header.
                dataStream = new ByteCounterStream(dataStream, false)
                             {
                                 OnClose = ByteCounterClosed
                             };
            }


            return dataStream;
        }

        /// <summary>Gets a stream that can be written to, which will write it to the file after chunked compression</summary>
        /// <remarks>This should only be called when <see cref="Compression"/> is set to
        /// <see cref="CompressionFormat.Chunked"/>, otherwise an InvalidCastException will be thrown.</remarks>
        /// <param name="threadCount">Optional - specify a number of threads to open up; leave as 0 to use 
        /// the default number of threads.</param>
        public ChunkedCompressionStreamGen1 GetCompressionStreamForWriting(int threadCount = 0)
        {
            // The partly opened data stream is closed before throwing, so the file is not left
            // half written.
            if (!Compression.HasFlag(CompressionFormat.Chunked))
            {
                if (dataStream != null)
                {
                    dataStream.Close();
                    dataStream = null;
                }
                throw new InvalidCastException("Compression format must be chunked: " + Compression);
            }

            // Writes encrypted header stuff
            GetDataStreamForWriting();

            // Write the compression signature ahead of the compressed data
            dataStream.WriteInt32(Compression.ToSignature());

            var encKey = CustomEncryptionKey ?? Thumbprint.Hash;
            var comStream = new ChunkedCompressionStreamGen1(dataStream, false)
                            {
                                PreferredFormat = Compression,
                                EncryptionKey = encKey
                            };
            dataStream = comStream;
            // The index grows as chunks are written. It is saved at the end of the file when the
            // data stream closes.
            ChunkIndex = comStream.ChunkIndex;

            if (threadCount != 0)
                comStream.ThreadCount = threadCount;

            return comStream;
        }

        #endregion

        #region Private methods

        #region Open and close

        /// <summary>Initialises internal state after setting DataIndexEntry and IsPatch states</summary>
        private void Initialise()
        {
            // Seeking is off by default and has to be enabled by the caller before reading.
            DisableSeeking = true;

            switch (this.Thumbprint.HashType)
            {
                // Legacy files always use Blowfish CBC with generic compression and an unknown
                // length, whatever their header says.
                case ThumbprintHash.Legacy:
                    // Legacy files are to be opened for processing, and they have a hard-coded cipher mode and algorithm
                    // regardless of the header signature of the file in case it does not match (e.g. in UnifyGen1ToGen2)
                    this.Encryption = EncryptionAlgorithm.Blowfish;
                    this.CipherMode = CipherMode.CBC;
                    this.Compression = CompressionFormat.Generic;
                    this.DataLength = SIZE_UNKNOWN;
                    break;
                case ThumbprintHash.SHA384:
                case ThumbprintHash.SHA512:
                    this.Encryption = EncryptionAlgorithm.Aes;
                    this.CipherMode = CipherMode.CBC;
                    this.Compression = CompressionFormat.Generic;
                    break;
                // XXH128 files are written unencrypted with chunked compression. Their pre-patch
                // hash is stored separately, encrypted, in the data area.
                case ThumbprintHash.XXH128:
                    this.Encryption = EncryptionAlgorithm.None;
                    this.CipherMode = CipherMode.CBC;
                    this.Compression = CompressionFormat.Chunked;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The EncryptDataFiles setting overrides the algorithm chosen for the hash type, but
            // not the cipher mode or the compression.
            if (!encryptDataFiles)
            {
                this.Encryption = EncryptionAlgorithm.None;
            }
        }

        /// <summary>
        /// Open a file and read the unencrypted header
        /// </summary>
        private void ReadUnencryptedHeader()
        {
            if (this.Thumbprint.HashType != ThumbprintHash.Legacy) // Cannot check for A5 headers in Blowfish encrypted files
            {
                try
                {
                    ReadUnencryptedHeaderFromStream(fileStream);
                }
                catch (LegacyFileException)
                {
                    // Just pass this through but don't log
                    throw;
                }
                catch (Exception)
                {
                    // Make sure we don't get a data key wipe after failing to open it (offline mode was failing with a null data key error)
                    byte[] dataKey = null;
                    if (this.DataKey != null)
                    {
                        dataKey = this.DataKey.Range();
                    }
                    // The file stream is closed when the header fails, but the data key is saved
                    // and put back so the object can retry the read.
                    this.fileStream.Close();
                    this.fileStream = null;
                    if (dataKey != null)
                    {
                        this.DataKey = dataKey;
                    }
                    throw;
                }
            }

            if (logger.IsTraceEnabled)
            {
                var prePatchFileName = this.PrePatchHashForFileName != null
                                           ? Storage.GetBucketFileName(this.PrePatchHashForFileName)
                                           : "<none>";
                logger.Trace(
                    "Read data file header. Length = {0}, CRC = {1:X8}, Encryption = {2}, HeaderFlags = {3}, Compression = {4}, Pre-Patch File = {5}, Path = {6}, Small = {7}",
                    this.DataLength, this.DataCrc, this.Encryption, this.HeaderFlags, this.Compression,
                    prePatchFileName, this.Path, this.IsSmallFile);
            }
        }

        internal void ReadUnencryptedHeaderFromStream(Stream stream)
        {
            // Files that lack the signature are tested as legacy files. The decrypted start is
            // compared against a fixed marker, and the position is rewound so that OpenFileStream
            // can read the whole file as data.
            if (stream.ReadUInt64() != SIGNATURE)
            {
                // Test for legacy file, with no signature
                stream.Position = 0;
                if (this.DataKey != null)
                {
                    using (var decryptedStream = stream.DecryptWithBlowfishCBC(this.DataKey, leaveOpen: true))
                    {
                        if (decryptedStream.ReadInt32() == 0x90B6D3)
                        {
                            stream.Position = 0;
                            throw new LegacyFileException("Legacy file encountered: " + (this.Thumbprint.GetFileNameOrDefault() ?? "unknown file name"));
                        }
                    }
                }

                throw new InvalidDataException(Resources.Invalid_data_file_signature + (this.Thumbprint.GetFileNameOrDefault() ?? "unknown file name"));
            }

            var version = stream.ReadUInt8();

            // Only header versions 1 to 3 are known. Version 2 and later add a custom key field,
            // and WriteUnencryptedHeader picks 3 when there is no encryption, 2 when a custom key
            // is set and 1 otherwise.
            if (version < 1 || 3 < version)
            {
                throw new InvalidDataException(string.Format(Resources.Invalid_data_file_version_x,
                                                                version));
            }

            this.DataLength = stream.ReadInt64();
            this.DataCrc = stream.ReadUInt32();
            this.Encryption = (EncryptionAlgorithm) stream.ReadUInt8();
            this.HeaderFlags = (DataFileHeaderFlags) stream.ReadUInt8();
            this.Compression = (CompressionFormat) stream.ReadUInt8();

            var preHashBytes = stream.ReadBytes(SegmentHeaderFormat.UInt8);
            // The pre-patch link of an existing chain is only kept without a header hash when
            // KeepPatchStreamPositionsInSync is set. In every other case the header decides
            // whether this file is a patch.
            if (preHashBytes.Length == 0 && prePatchData != null
                && this.KeepPatchStreamPositionsInSync)
            {
                // The header names no pre-patch, but this object already has one and positions
                // must stay in sync across the chain. The link is kept and marked as faked, so
                // that GetResultingDataStream puts a PositionSyncStream over it instead of
                // applying a patch.
                isPatchWasFaked = true;
            }
            else
            {
                // Easier to compare just by file name
                this.PrePatchHashForFileName = preHashBytes;
                if (this.PrePatchHashForFileName.Length != 0)
                {
                    this.IsPatch = true;
                }
                else
                {
                    if (this.prePatchData != null)
                    {
                        if (logger.IsTraceEnabled)
                        {
                            logger.Trace("Removing reference from {0} to pre-patch data file {1}",
                                                this.Thumbprint,
                                                this.prePatchData.Thumbprint);
                        }

                        // The header says this is a full file, so the whole pre-patch chain below
                        // it is released. Leaving it in place would keep files open and would make
                        // Chain go on past the base.
                        this.prePatchData.DisposeChain();
                        this.PrePatchData = null;
                    }
                    this.PrePatchHashForFileName = null;
                    this.PrePatchThumbprint = Thumbprint.Empty;
                }
            }

            // Version 1 headers have no key field, so for them CustomEncryptionKey stays unset and
            // the thumbprint hash is used as the key.
            if (version >= 2)
            {
                var preKey = stream.ReadBytes(SegmentHeaderFormat.UInt8);
                if (preKey.Length != 0)
                {
                    // The stored key is decrypted with the thumbprint hash. Without a thumbprint
                    // there is nothing to decrypt it with, so it is skipped.
                    if (!Thumbprint.IsEmpty)
                    {
                        this.CustomEncryptionKey = preKey.DecryptWithAes(Thumbprint.Hash, CipherMode.CBC, PaddingMode.None);
                    }
                }
            }

            headerWasRead = true;
        }

        private void OpenFileStreamForReading()
        {
            if (this.fileStream == null)
            {
                if (smallFileContent != null)
                {
                    logger.Trace("Using cached small file content for {0}", this.FileName);
                    // The cached bytes are wrapped read-only, so the cache itself can be read
                    // again later.
                    SetFileStream(new MemoryStream(smallFileContent, 0, smallFileContentLength, false, true));
                }
                else if (IsSmallFile)
                {
                    // Caching can find that the file is no longer small. In that case IsSmallFile
                    // has been cleared and the file has already been opened from disk.
                    CacheSmallFileContents();
                    if (IsSmallFile)
                    {
                        if (smallFileContent == null)
                        {
                            throw new FileNotFoundException(
                                                          @"Unable to cache small file contents")
                                    ;
                        }

                        SetFileStream(new MemoryStream(smallFileContent, 0, smallFileContentLength, false, true));
                    }
                    else
                    {
                        // The disk file was opened and its header read inside the recursive call,
                        // so nothing more is needed here.
                        return;
                    }
                }
                else
                {
                    logger.Trace("Opening file for reading {0}", Path);
                    var fs = this.FileCachingEnabled
                                       ? Storage.ReadFile(this.Path, FileShare.ReadWrite)
                                       : Storage.ReadUncachedFile(this.Path);

                    SetFileStream(fs);
                }
            }

            TrackFileOpen();
            this.ReadUnencryptedHeader();
        }

        private void TrackFileOpen()
        {
            if (IsPatch)
            {
                if (IsSmallFile)
                {
                    SSGlobals.DataFileIOStats.Gen1.Small.IncPatchesOpened(1);
                }
                else
                {
                    SSGlobals.DataFileIOStats.Gen1.Large.IncPatchesOpened(1);
                }
            }
            else
            {
                if (IsSmallFile)
                {
                    SSGlobals.DataFileIOStats.Gen1.Small.IncFullFilesOpened(1);
                }
                else
                {
                    SSGlobals.DataFileIOStats.Gen1.Large.IncFullFilesOpened(1);
                }
            }
        }

        /// <summary>Gets a value indicating if to use the file system cache; do not set this to false if using
        /// small files.</summary>
        public bool FileCachingEnabled { get; set; }

        /// <summary>Caches small file contents into memory</summary>
        private void CacheSmallFileContents()
        {
            // Already cached ok
            if (smallFileContent != null && !IsSmallFile)
            {
                return;
            }

            try
            {
                var disposeContainer = true;

                if (this.SmallFileContainer == null)
                {
                    // A container opened here belongs to this call and is disposed afterwards. A
                    // shared one is locked instead, because other readers use it too.
                    this.SmallFileContainer = new SmallFileContainer(DataFolder, FileAccess.Read);
                }
                else
                {
                    disposeContainer = false;
                    Monitor.Enter(this.SmallFileContainer);
                }

                byte[] content;
                long contentLength;

                try
                {
                    if (this.DataIndexEntry != null)
                    {
                        // Sync to data index
                        this.VolumeId = DataIndexEntry.VolumeId;
                        this.IsSmallFile = DataIndexEntry.IsSmallFile;
                        // The index says the file is now large, so it is opened from disk when it
                        // exists there. Otherwise the method returns without content, and the
                        // caller then raises FileNotFoundException.
                        if (!this.IsSmallFile)
                        {
                            // Not found so go check for it properly, just in case data integrity was lost and it's actually somewhere wrong
                            CalculatePath();
                            if (File.Exists(Path))
                            {
                                // It was either never moved to small file container,
                                // or the update just hasn't happened yet (concurrency issue).
                                this.IsSmallFile = false;
                                logger.Debug(
                                            Resources.Small_file_was_found_outside_small_file_container_x,
                                            FileName, "Concurrency Issue");
                                OpenFileStreamForReading();
                            }

                            return;
                        }
                    }

                    content = this.SmallFileContainer.ReadSmallFile(this.VolumeId, out contentLength,
                                                                          this.FileName);
                }
                finally
                {
                    if (disposeContainer)
                    {
                        this.SmallFileContainer.Dispose();
                        this.SmallFileContainer = null;
                    }
                    else
                    {
                        Monitor.Exit(this.SmallFileContainer);
                    }
                }

                // Block layout: version byte (1), hash length byte, file name hash, Int64 content
                // length, then the content.
                var version = content[0];
                if (version != 0x01)
                {
                    throw new InvalidDataException(
                        Resources.Invalid_small_file_data_block_version_x_at_offset_y
                                 .FormatWith(version, VolumeId));
                }

                var nameHashLength = content[1];
                var fileNameHash = content.Range(2, nameHashLength);
                if (!fileNameHash.ContentsEquals(this.HashForFileName))
                {
                    // The file may have been renamed (between versions, etc)
                    if (this.Thumbprint.IsLegacyFormat)
                    {
                        using (var index = DataIndex.GetIndex(System.IO.Path.GetDirectoryName(this.DataFolder), this.DataKey))
                        {
                            // Value might have changed because we converted it to patched format
                            var thumbprint = index.GetThumbprintFromLegacyThumbprint(this.Thumbprint);

                            if (!thumbprint.IsLegacyFormat)
                            {
                                var thumbSha384 = thumbprint.GetHashForFileName();

                                if (fileNameHash.ContentsEquals(thumbSha384))
                                {
                                    logger.Debug(
                                                          @"Changed thumbprint from {0} to {1} to match found small file",
                                                          this.Thumbprint, thumbprint);
                                    this.thumbprint = thumbprint;
                                    this.HashForFileName = thumbSha384;
                                }
                            }
                        }
                    }

                    if (!fileNameHash.ContentsEquals(this.HashForFileName))
                    {
                        // Not the right file
                        throw new InvalidDataException(
                            Resources
                                            .Invalid_small_file_name_hash_x_found_at_offset_y.FormatWith(
                                                    Storage.GetBucketFileName(fileNameHash), VolumeId));
                    }
                }

                var nameValueLength = ByteOrderConverter.ToInt64(content, 2 + nameHashLength);
                // The stored length is checked against the container maximum and against the bytes
                // actually read before it is used.
                if (nameValueLength > SmallFileContainer.MaxSmallFileSize)
                {
                    throw new InvalidDataException(
                        Resources.Excessive_small_file_length_x_found_at_offset_y.FormatWith(
                                    contentLength, VolumeId));
                }
                if (contentLength < nameValueLength)
                {
                    throw new InvalidDataException(
                        Resources.Invalid_small_file_length_x_found_at_offset_y.FormatWith(
                                    contentLength, VolumeId));
                }

                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Loaded {0} with length {1} from offset {2} in small file container",
                                        this.FileName, nameValueLength, VolumeId);
                }

                this.smallFileContentLength = (int) nameValueLength;
                // The content is copied out of the container buffer into a pooled buffer of its
                // exact length, after which the container buffer is returned to the pool.
                this.smallFileContent = BufferManager.TakeBuffer(smallFileContentLength);
                Buffer.BlockCopy(content, 2 + nameHashLength + 8, smallFileContent, 0, smallFileContentLength);
                BufferManager.ReturnBuffer(content);
            }
            catch (ObjectDisposedException ode)
            {
                logger.Debug(ode, ode.Message);

                // Concurrency issue; retry without the shared container
                if (this.SmallFileContainer != null)
                {
                    // The shared container was disposed by another user. The read is retried once
                    // with a private container, and a second failure is rethrown.
                    this.SmallFileContainer = null;
                    OpenFileStreamForReading();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Try to find the file on disk
                CalculatePath();
                // If the container read fails for any other reason, a copy on disk is used when
                // one exists.
                if (File.Exists(Path))
                {
                    this.IsSmallFile = false;
                    logger.Warn(Resources.Small_file_was_found_outside_small_file_container_x,
                                            FileName, ex.Message);
                    OpenFileStreamForReading();
                }
                else
                {
                    throw new FileNotFoundException(
                        string.Format(Resources.File_not_found_in_small_file_container_x, ex.Message),
                        FileName, ex);
                }
            }
        }

        /// <summary>Copies the data of an uncached small file to the specified stream</summary>
        /// <param name="stream">The stream to which to copy</param>
        public void SaveSmallFileContent(Stream stream)
        {
            if (!IsSmallFile)
            {
                throw new InvalidOperationException("This is not a small file");
            }
            CacheSmallFileContents();
            // Only the cached length is written. A pooled buffer can be longer than the content.
            stream.Write(this.smallFileContent, 0, this.smallFileContentLength);
        }

        private void OpenFileStreamForWriting(long resumePosition)
        {
            if (!Thumbprint.IsEmpty)
            {
                // Confirm we won't create a cyclical patch chain
                if (this.PrePatchThumbprint.Equals(this.Thumbprint))
                {
                    throw new InvalidOperationException(
                        string.Format(Resources.A_patch_is_not_allowed_to_refer_to_itself_x,
                                                 Thumbprint.GetFileNameOrDefault()));
                }
            }
            
            if (resumePosition > 0)
            {
                if (IsSmallFile)
                {
                    throw new ArgumentException(Resources.Small_files_may_not_be_resumed, "resumePosition");
                }

                // To resume, the existing file is opened in place and its header is read back, so
                // that encryption, flags and the pre-patch hash match what was written before.
                var fs = new SafeFileStream(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, bufferSize: 0x10000, 
                                    options: FileOptions.SequentialScan);

                SetFileStream(fs);

                // Read the existing header
                ReadUnencryptedHeader();
            }
            else
            {
                try
                {
                    if (DiscardDataFiles)
                    {
                        SetFileStream(new ByteCounterStream(Stream.Null, true));
                    }
                    else if (IsSmallFile)
                    {
                        var bufferSize = (int) SSGlobals.Settings.SmallFileThreshold;

                        // The buffer is three times the small-file threshold, which leaves room
                        // for the header, encryption overhead and the chunk index. The stream is
                        // then truncated to length 0 so that writing starts empty.
                        this.smallFileContent = BufferManager.TakeBuffer(bufferSize * 3);
                        var stream = new MemoryStream(this.smallFileContent, 0, this.smallFileContent.Length, true, true);
                        stream.SetLength(0);

                        // NOTE: This should always have OnClose set to WriteSmallFile, to append it to the container
                        var cachedFileContentStream = new ByteCounterStream(stream, true)
                                                      {
                                                          Context = this,
                                                          OnClose = WriteSmallFile
                                                      };

                        // Without a known thumbprint, length and CRC, the stream is set directly
                        // instead of through SetFileStream. That way the OnClose of SetFileStream,
                        // which disposes this object, is not attached, and the object stays usable
                        // until the length and CRC have been written.
                        if (thumbprint.IsEmpty || DataLength == 0 || DataCrc == 0)
                        {
                            fileStream = cachedFileContentStream;
                        }
                        else
                        {
                            SetFileStream(cachedFileContentStream);
                        }
                    }
                    else
                    {
                        try
                        {
                            logger.Trace("Opening file for writing {0}", Path);

                            var newStream = Storage.CreateUncachedFile(
                                                       this.Path, preallocateAmount: 0,
                                                       preallocateIncrement: preAllocationChunkSize);

                            SetFileStream(newStream);

                            // By setting the length to the final length in bytes, we enable an after-length-set preallocation for some platforms (incl Windows).
                            if (DataLength > 0)
                            {
                                // Preallocating to the final size is only a hint.
                                // UpdateHeaderAndChunkIndexThenClose trims the file to the real
                                // written position, and a failure here is only logged.
                                var fsLength = CalcFinalFileSize();
                                if (fsLength > 0)
                                {
                                    this.fileStream.SetLength(fsLength);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (this.fileStream == null)
                            {
                                throw;
                            }
                            logger.Debug(ex, "Unable to pre-allocate output file");
                        }
                    }

                    if (Thumbprint.HashType != ThumbprintHash.Legacy)
                    {
                        // To match the new patch file start index format:
                        PrePatchHashForFileName = PrePatchThumbprint.GetHashForFileNameOrDefault();

                        if (CustomEncryptionKey == null)
                        {
                            // write with a random key only if it's an unknown file
                            if (Thumbprint.IsEmpty)
                            {
                                // A file of unknown content gets a random 32-byte key, since there
                                // is no thumbprint hash to derive a key from. The key is stored
                                // encrypted in the version 2 header.
                                this.CustomEncryptionKey = new byte[32].FillWithRandomData();
                            }
                        }

                        // The header is written before any data using the current length and CRC.
                        // UpdateHeaderAndChunkIndexThenClose rewrites it with the final values
                        // when the stream closes.
                        WriteUnencryptedHeader(fileStream);
                    }
                }
                catch (Exception)
                {
                    // Whatever was opened is released before rethrowing, so that a later call does
                    // not return early on a half-set-up fileStream.
                    if (this.fileStream != null)
                    {
                        this.fileStream.Close();
                    }
                    this.fileStream = null;
                    throw;
                }
            }
        }

        private void SetFileStream(Stream stream)
        {
            this.fileStream = new ByteCounterStream(stream, false);
            // Closing the file stream records the I/O statistics and disposes the whole object,
            // including its data key.
            this.fileStream.OnClose = (Stream s) =>
                                      {
                                          // track even for exceptions
                                          TrackDataFileIO(fileStream);
                                          fileStream            = null;
                                          this.dataStream = null;
                                          this.Dispose();
                                      };
        }

        private void TrackDataFileIO(ByteCounterStream byteCounter)
        {
            if (byteCounter == null)
            {
                return;
            }

            if (byteCounter.BytesRead > 0)
            {
                if (IsSmallFile)
                {
                    SSGlobals.DataFileIOStats.Gen1.Small.IncBytesRead(byteCounter.BytesRead);
                }
                else
                {
                    SSGlobals.DataFileIOStats.Gen1.Large.IncBytesRead(byteCounter.BytesRead);
                }
            }

            if (byteCounter.BytesWritten > 0)
            {
                if (IsSmallFile)
                {
                    SSGlobals.DataFileIOStats.Gen1.Small.IncBytesWritten(byteCounter.BytesWritten);
                }
                else
                {
                    SSGlobals.DataFileIOStats.Gen1.Large.IncBytesWritten(byteCounter.BytesWritten);
                }
            }
        }

        private void WriteSmallFile(Stream stream)
        {
            var counterStream = (ByteCounterStream) stream;

            if (logger.IsTraceEnabled)
            {
                logger.Trace(
                    "Appending small file {0} with length {1} and CRC {2:x8}",
                    this.FileName, this.DataLength, this.DataCrc);
            }

            // Small-file writes always rest on a MemoryStream. Its whole content is appended to
            // the container, and the new offset is kept as volumeId.
            using (var memStream = (MemoryStream)counterStream.InnermostStream)
            {
                var disposeContainer = false;

                if (this.SmallFileContainer == null)
                {
                    this.SmallFileContainer = new SmallFileContainer(this.DataFolder, FileAccess.Write);
                    disposeContainer = true;
                }

                try
                {
                    if (memStream == null)
                    {
                        throw new ArgumentNullException("stream");
                    }

                    memStream.Position = 0;

                    this.volumeId = this.SmallFileContainer.AppendSmallFile(memStream, this.HashForFileName);
                }
                finally
                {
                    if (disposeContainer)
                    {
                        this.SmallFileContainer.Dispose();
                        this.SmallFileContainer = null;
                    }
                }
            }
        }

        /// <summary>Gets the size of the file as it will be stored on disk</summary>
        private long CalcFinalFileSize()
        {
            long length = 0;

            // Only these hash types get the unencrypted header. The 24 is FIXED_HEADER_SIZE:
            // signature 8, version 1, length 8, CRC 4, then encryption, flags and compression at 1
            // byte each. One length byte for the pre-patch hash always follows. The key field of
            // version 2 and later is not counted here.
            if (Thumbprint.HashType == ThumbprintHash.SHA384 || Thumbprint.HashType == ThumbprintHash.SHA512 || Thumbprint.HashType == ThumbprintHash.XXH128)
            {
                // Fixed header plus the pre-patch hash
                length += FIXED_HEADER_SIZE;
                // This also sets PrePatchHashForFileName, which WriteUnencryptedHeader writes
                // later, so sizing and writing see the same hash.
                this.PrePatchHashForFileName =  this.PrePatchThumbprint.GetHashForFileNameOrDefault();
                if (this.PrePatchHashForFileName != null)
                {
                    length += 1 + PrePatchHashForFileName.Length;
                }
                else
                {
                    length += 1;
                }
            }

            long decryptedLength, encryptedLength;
            this.CalcEncryptedLength(out decryptedLength, out encryptedLength);

            length += encryptedLength;

            logger.Trace("Calculated final file size = {0}", length);
            return length;
        }

        private void CalcEncryptedLength(out long decryptedLength, out long encryptedLength)
        {
            // An unknown length cannot be turned into a stored size. Both lengths stay -1, and
            // callers then skip segment limits and preallocation.
            if (DataLength == SIZE_UNKNOWN) // SIZE_UNKNOWN
            {
                decryptedLength = encryptedLength = SIZE_UNKNOWN;
                return;
            }

            switch (this.Encryption)
            {
                case EncryptionAlgorithm.None:
                    decryptedLength = encryptedLength = DataLength;
                    break;

                case EncryptionAlgorithm.Blowfish:
                    decryptedLength = DataLength;
                    encryptedLength = BlowfishStream.CalcOutputSize(CipherMode.CBC, DataLength);
                    break;

                case EncryptionAlgorithm.Aes:
                    // The 8 bytes are the signature written before the property block.
                    decryptedLength = 0x08;
                    using (var stream = new MemoryStream())
                    {
                        SaveProperties(stream, forSizeCalcOnly: true);
                        decryptedLength += stream.Length;
                    }
                    decryptedLength += DataLength;

                    // AES with PKCS7 always adds between 1 and 16 bytes of padding, and a 16-byte
                    // IV is written ahead of the data. For example, DataLength 100 with an empty
                    // property block (4 + 4 = 8 bytes) gives 8 + 8 + 100 = 116 decrypted bytes.
                    // The remainder 116 mod 16 is 4, so there are 12 pad bytes, and the encrypted
                    // length is 16 + 116 + 12 = 144.
                    var off = decryptedLength % 0x10;
                    byte padLen = off == 0 ? (byte)0x10 : (byte)(0x10 - off);
                    encryptedLength = 0x10 + decryptedLength + padLen; // 0x10 = IV length
                    break;

                default:
                    throw new InvalidOperationException(Resources.Unknown_data_file_encryption);
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Calculated lengths: decrypted = {0}, encrypted = {1}", decryptedLength,
                                    encryptedLength);
            }
        }

        #endregion

        #region Property save/load

        /// <summary>Reads the property block from the end of the file's pre-encryption header</summary>
        /// <remarks>This are largely unused; an empty property block is sufficient.</remarks>
        private void LoadProperties(Stream stream)
        {
            var size = stream.ReadInt32();
            var bytes = stream.ReadBytes(size);

            // Don't take ending nulls into account, for now.
            for (; size > 0 && bytes[size - 1] == 0; size--)
                ;
            if (size == 0)
                return;

            var str = Encoding.UTF8.GetString(bytes, 0, size);

            var props = str.ToNameValueList();
            if (props.TryGetValue("PrePatchThumbprint", out str))
            {
                this.PrePatchThumbprint =
                    (Thumbprint)Conversion.FromBase64(str);
            }
            else
            {
                // Just detect if a patch file really is a patch file
                if (!PrePatchThumbprint.IsEmpty && KeepPatchStreamPositionsInSync)
                {
                    isPatchWasFaked = true;
                    return;
                }
                PrePatchThumbprint = Thumbprint.Empty;
            }
            ValidatePrePatchData();
        }

        // We might reuse this data file object for another link, so prepare for a new start set.
        private void ValidatePrePatchData()
        {
            if (prePatchData != null)
            {
                // A pre-patch link that the header does not confirm is dropped, unless the index
                // might still be right. Without a data folder, a legacy pre-patch is kept.
                if (!prePatchData.Thumbprint.Equals(PrePatchThumbprint))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug(
                            "Data index pre-patch info was out of sync with file header: index = {0}; header = {1}",
                            prePatchData.Thumbprint.ToShortString(true), this.PrePatchThumbprint.ToShortString(true));
                    }
                    if (!PrePatchThumbprint.IsEmpty)
                    {
                        if (this.DataFolder != null)
                        {
                            // It may be that the data index needs to be resync'ed with actual data folder contents
                            var path = Formatting.CombinePath(DataFolder, PrePatchThumbprint.GetFileName());
                            // A header pre-patch that exists on disk replaces the index link. The
                            // index may be out of date.
                            if (Storage.FileSystem.Exists(path))
                            {
                                prePatchData = null;
                                return;
                            }
                        }
                        else if (!PrePatchThumbprint.IsLegacyFormat)
                        {
                            prePatchData = null;
                        }
                    }
                    else
                    {
                        prePatchData = null;
                    }
                }
            }
        }
        private void SaveProperties(Stream stream, bool forSizeCalcOnly)
        {
            var props = new StringBuilder(128);

            if (this.IsPatch)
            {
                var prePatchThumbBase64 =
                    Conversion.ToBase64(PrePatchThumbprint.Value, Base64FormattingOptions.None);
                if (prePatchThumbBase64 == null)
                {
                    if (!forSizeCalcOnly)
                    {
                        throw new InvalidOperationException(Resources.A_valid_pre_patch_thumbprint_is_required);
                    }
                    // When only sizing the block, a zero thumbprint of 40 bytes stands in for the
                    // missing one, so that the computed length still includes a pre-patch entry.
                    prePatchThumbBase64 = Conversion.ToBase64(new byte[40], Base64FormattingOptions.None);
                }

                props.Append("PrePatchThumbprint=");
                props.AppendLine(prePatchThumbBase64);
            }

            var str = props.ToString();
            var bytes = Conversion.ToUtf8(str);

            var lenBytes = 12 + bytes.Length;
            // The 8-byte signature and the 4-byte length come to 12 bytes. The property bytes are
            // padded so that these 12 bytes plus the properties end on a 16-byte AES block. For
            // example, 5 bytes of properties give 12 + 5 = 17, which rounds up to 32, so the
            // properties are padded to 20 bytes. Empty properties are padded to 4 bytes.
            var pad = ((lenBytes + 15) & ~0x0F) - 12;
            if (pad > bytes.Length)
                Array.Resize(ref bytes, pad);

            stream.WriteInt32(bytes.Length);
            stream.Write(bytes);
        }

        /// <summary>
        /// Once the data stream is closed, write the CRC and length into the file stream and close it.
        /// </summary>
        /// <param name="stream"></param>
        private void ByteCounterClosed(Stream stream)
        {
            var counter = stream as ByteCounterStream;
            if (counter == null)
                return;

            // The count is assigned, so a DataLength given before writing is replaced by the
            // bytes actually written.
            this.DataLength = counter.BytesWritten;

            // Small files in particular have a zero byte counter here (e.g. split offline restore archives)
            if (this.DataLength > 0)
            {
                var crcStream = counter.InnerStream as CrcStream;
                if (crcStream != null)
                    this.DataCrc = crcStream.Crc;
            }

            // Only close the innermost stream once we've updated the header
            if (this.fileStream == null)
                return;
            this.dataStream = null;
            UpdateHeaderAndChunkIndexThenClose();
        }

        private void UpdateHeaderAndChunkIndexThenClose()
        {
            // Update the chunk index info, if applicable
            if (this.ChunkIndex != null)
            {
                // A chunk index with fewer than two chunks is dropped, which means a single-chunk
                // file has no index or trailer.
                if (ChunkIndex.Count < 2)
                {
                    ChunkIndex = null;
                }
                else
                {
                    // Trailer layout: the index is followed by its length as an Int64, so readers
                    // find the index at Length - 8 - length.
                    var psn = ChunkIndex.SaveToStreamGen1(this.fileStream);
                    this.fileStream.WriteInt64(psn);
                }
            }
            else if (this.ChunkIndexStream != null)
            {
                this.ChunkIndexStream.Position = 0;
                this.ChunkIndexStream.CopyTo(this.fileStream);
                this.fileStream.WriteInt64(this.ChunkIndexStream.Length);
            }

            // Output innermost stream separately so we can ask it to keep the output stream open
            // and update the header to match the final size
            var innerStream = this.fileStream.InnermostStream as UncachedFileStream;
            if (innerStream != null)
            {
                fileStream.Flush();

                // Set file size explicitly to trim any extra bytes at the end (when file size was predictedly preallocated)
                innerStream.SetLength(innerStream.Position);

                // The header is rebuilt in a separate buffer and patched in place, so the uncached
                // file does not need to seek back.
                using (var stream = new MemoryStream(innerStream.BlockSize))
                {
                    WriteUnencryptedHeader(stream);
                    innerStream.UpdateHeader(stream.GetBuffer(), 0, (int) stream.Position);
                }
            }
            else
            {
                this.fileStream.SeekExactly(0);
                WriteUnencryptedHeader(fileStream);
            }

            this.fileStream.Dispose();
            this.fileStream = null;
        }

        #endregion

        #region Chunk index add or remove

        /// <summary>Adds a chunk index onto a chunked compressed file that is missing one.</summary>
        public void AddOrUpdateChunkIndexInFile()
        {
            if (IsSmallFile)
            {
                RemoveChunkIndexFromFile();
                return;
            }

            Close();

            try
            {
                // A resume position greater than zero opens the existing file for update and reads
                // its header without writing data.
                OpenFileStreamForWriting(1);

                // Remove existing chunk index if there is one.
                if (ChunkIndexAtEnd)
                {
                    fileStream.Seek(-8, SeekOrigin.End);
                    var chunkIndexLength = fileStream.ReadInt64();
                    // The old index and its 8-byte trailer are truncated away before a new one is
                    // written.
                    var psn = fileStream.Length - 8 - chunkIndexLength;
                    fileStream.SetLength(psn);
                    fileStream.SeekExactly(psn);

                    ChunkIndexAtEnd = false;
                }

                // Rewrite a new one
                if (ChunkIndex != null && ChunkIndex.Count > 1)
                {
                    fileStream.SeekExactly(fileStream.Length);
                    long chunkIndexLength = ChunkIndex.SaveToStreamGen1(fileStream);
                    fileStream.WriteInt64(chunkIndexLength);

                    ChunkIndexAtEnd = true;
                }

                fileStream.SeekExactly(0);
                WriteUnencryptedHeader(fileStream);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>Removes the chunk index from the end of a chunked compression file</summary>
        private void RemoveChunkIndexFromFile()
        {
            try
            {
                if (IsSmallFile)
                {
                    if (!ChunkIndexAtEnd)
                    {
                        return;
                    }

                    // A small file is edited in memory, then written back into the container. This
                    // gives it a new volumeId.
                    var oldStream = new MemoryStream(this.smallFileContent, 0, this.smallFileContentLength, writable: true);
                    Close();

                    // The header flag was read before Close, and the in-memory stream allows
                    // seeking from the end.
                    SetFileStream(oldStream); // for the Seek end to work.
                }
                else
                {
                    Close();

                    OpenFileStreamForWriting(1); // only permitted behaviour in writable mode.

                    if (!ChunkIndexAtEnd)
                    {
                        return;
                    }
                }

                fileStream.Seek(-8, SeekOrigin.End);
                var chunkIndexLength = fileStream.ReadInt64();

                fileStream.SetLength((fileStream.Length - 8) - chunkIndexLength);
                ChunkIndexAtEnd = false;
                ChunkIndex = null;

                fileStream.SeekExactly(0);
                WriteUnencryptedHeader(fileStream);

                if (IsSmallFile)
                {
                    this.volumeId = this.SmallFileContainer.OverwiteInContainer(this.fileStream,
                                                                                       HashForFileName, this.volumeId);
                }
            }
            finally
            {
                Close();
            }
        }

        #endregion

        #region File writing members

        private void WriteUnencryptedHeader(Stream stream)
        {
            if (Thumbprint.HashType == ThumbprintHash.Legacy)
                return;

            // The 65-byte scratch buffer holds the fixed fields and the length byte plus the
            // encrypted custom key.
            var buffer = new byte[65];

            var version = (byte) (Encryption == EncryptionAlgorithm.None
                                      ? 3
                                      : CustomEncryptionKey != null
                                            ? 2
                                            : 1);

            logger.Trace(
                "Writing v{0} data file header. Length = {1}, CRC = {2:X8}, Path = {3}",
                version, DataLength, DataCrc, this.Path);

            // The flag is derived from whether an index exists at the moment the header is
            // written, so an old flag value is never carried over.
            ChunkIndexAtEnd = ChunkIndex != null ||
                              ChunkIndexStream != null;

            stream.WriteUInt64(SIGNATURE, buffer);
            stream.WriteUInt8(version, buffer);
            stream.WriteInt64(DataLength, buffer);
            stream.WriteUInt32(DataCrc, buffer);
            stream.WriteUInt8((byte) encryption, buffer);
            stream.WriteUInt8((byte) HeaderFlags, buffer);
            stream.WriteUInt8((byte) compression, buffer);

            if (PrePatchHashForFileName != null)
            {
                stream.WriteUInt8((byte) PrePatchHashForFileName.Length, buffer);
                stream.Write(PrePatchHashForFileName, 0, PrePatchHashForFileName.Length);
            }
            else
            {
                stream.WriteUInt8(0, buffer);
            }

            // Key length; no key => 0 byte
            if (version > 1)
            {
                if (CustomEncryptionKey != null)
                {
                    // The thumbprint hash is preferred as the wrapping key, which matches how
                    // ReadUnencryptedHeaderFromStream unwraps it.
                    var key = Thumbprint.Hash ?? CustomEncryptionKey;

                    var keyLen = CustomEncryptionKey.EncryptWithAes(0, CustomEncryptionKey.Length,
                                                                          key, 
                                                                          CipherMode.CBC, PaddingMode.None,
                                                                          ref buffer, 0x01);
                    buffer[0] = (byte) keyLen;

                    stream.Write(buffer, 0, 1 + keyLen);
                }
                else
                {
                    stream.WriteUInt8(0, buffer);
                }
            }
        }

        #endregion
        
        /// <summary>Gets a readable stream of the decompressed data stream, which changes for Large/Small files</summary>
        /// <param name="limitWithSegmentStream">If set will apply segment stream according to the Thumbprint.Size for non-seekable file</param>
        public WrapperStream GetDecompressedDataStream(bool limitWithSegmentStream = true)
        {
            var decompressedDataStream = GetDataStreamForReading().Decompress();

            var chunkedStream = decompressedDataStream as ChunkedDecompressionStreamGen1;
            if (chunkedStream != null)
            {
                chunkedStream.DisableSeeking = DisableSeeking;

                // Apply chunk index if we found one
                if (ChunkIndex != null && ChunkIndex.Count > 0)
                    chunkedStream.SetIndex(ChunkIndex);

                chunkedStream.SetLength(Thumbprint.Size);
                return decompressedDataStream;
            }

            // Full files are cut to the thumbprint size. Patch output has other lengths and is
            // left as is.
            return limitWithSegmentStream && !IsPatch ? new SegmentStream(decompressedDataStream, Thumbprint.Size, false) : decompressedDataStream;
        }

        /// <summary>Verifies that this file's patch chain does not contain any loops before allowing it to proceed</summary>
        private static void CheckForPatchLoops(ICollection<DataFileGen1> chain, Thumbprint prePatchThumb, DataFileGen1 dataFile)
        {
            if (prePatchThumb.Equals(dataFile.Thumbprint))
            {
                throw new PatchChainLoopException(
                    string.Format(Resources.A_patch_is_not_allowed_to_refer_to_itself_x,
                                             dataFile.Thumbprint.ToShortString(true)));
            }
            // The length limit is checked before loops, so a very long chain fails even when it
            // has no loop.
            if (chain.Count >= MaxChainLength)
            {
                if (logger != null && logger.IsTraceEnabled)
                {
                    logger.Trace(
                        Resources.Patch_chain_too_long_xyz,
                        chain.Select(file => file.Thumbprint.ToShortString(true)).ToCSV(),
                        dataFile.Thumbprint.ToShortString(true), prePatchThumb.ToShortString(true));
                }
                throw new PatchChainTooLongException(
                    string.Format(Resources.Current_max_chain_length_x, MaxChainLength));
            }
            // Any earlier link that matches this file or its pre-patch means the chain would come
            // back on itself.
            if (chain.Any(df => df.Thumbprint.Equals(dataFile.Thumbprint) || df.Thumbprint.Equals(prePatchThumb)))
            {
                logger.Warn(
                    Resources.Patch_chain_contains_a_loop_xyz,
                    chain.Select(file => file.Thumbprint.ToShortString(true)).ToCSV(),
                    dataFile.Thumbprint.ToShortString(true),
                    prePatchThumb.ToShortString(true));
                throw new PatchChainLoopException(
                    string.Format(
                        Resources.A_patch_is_not_allowed_to_refer_to_other_patches_that_reference_it_x,
                        dataFile.Thumbprint.ToShortString(true)));
            }

            // The list only grows when a link passes these checks, so its count is the depth
            // reached so far.
            chain.Add(dataFile);
        }

        #endregion

        #region Dispose and close 

        /// <summary>Cleans up the data file handle and data stream</summary>
        public void Dispose()
        {
            if (this.DataKey != null)
            {
                if (logger != null && logger.IsTraceEnabled)
                {
                    logger.Trace("Clearing data key for {0}", Thumbprint);
                }
                // The key is zero-filled before the reference is dropped, so it does not stay in
                // memory.
                this.DataKey.FillWithZeroes();
                this.DataKey = null;
            }
            this.Close();

            var content = this.smallFileContent;
            if (content != null)
            {
                this.smallFileContent = null;
                // Small-file buffers come from BufferManager and are returned when the object is
                // disposed.
                BufferManager.ReturnBuffer(content);
            }
        }

        /// <summary>Disposes this data file and its <see cref="PrePatchData"/>, recusrively</summary>
        public void DisposeChain()
        {
            Dispose();
            // Dispose runs first, then the chain is released link by link from this file to the
            // base.
            if (this.prePatchData != null)
            {
                this.prePatchData.DisposeChain();
                this.prePatchData = null;
            }                
        }

        private void Close()
        {
            // The data stream wraps the file stream, so it is disposed first. Otherwise buffered
            // data would be flushed onto a stream that is already closed.
            if (this.dataStream != null)
            {
                if (logger != null && logger.IsTraceEnabled)
                    logger.Trace("Closing data stream for {0}", Thumbprint);
                this.dataStream.Dispose();
                this.dataStream = null;
            }
            if (this.fileStream != null)
            {
                if (logger != null && logger.IsTraceEnabled)
                    logger.Trace("Closing file stream for {0}", Thumbprint);
                this.fileStream.Dispose();
                this.fileStream = null;
            }
        }

        #endregion
    }
}
