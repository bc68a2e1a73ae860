/*
 * Reads and writes a checksummed binary backup layout. It holds a fixed header (signature,
 * version, account, backup date, backup set, case flag), an optional detail string, then a key
 * table and a mount table, each prefixed by its byte length, and a trailing CRC. Loading checks
 * the CRC, signature and version range, and decodes the key and mount tables only when keys are
 * supplied. Those keys, combined with the account and date already read from the header, unlock
 * the key table, and its Key then decrypts the mount table. Saving may first raise Version so that
 * newer mount data is written under a version that can hold it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Garmevan.StoragePlatform.Indexing.Properties;
using NLog;
using Renvinex;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public sealed class BackupLayout
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Must equal the first eight bytes of the layout body, or loading throws.
        /// </summary>
        public const long SIGNATURE = 0x4135424C0D0A1A0A;

        /// <summary>
        /// Versions gate fields: from LAYOUT_VERSION_FEATURES_DETAIL on, the header carries a
        /// length-prefixed detail string, and versions below LAYOUT_VERSION_ESE are rejected on
        /// load.
        /// </summary>
        public const int LAYOUT_VERSION_ESE = 8;
        private const int LAYOUT_VERSION_MOUNTPOINT_META = 9;
        private const int LAYOUT_VERSION_FEATURES_DETAIL = 10;
        public const int LAYOUT_VERSION_DATA_ERASURE = 11;
        public const int LAYOUT_VERSION_MALWARE_SCAN = 12;

        /// <summary>
        /// Read once from the LatestBackupLayoutVersion app setting, defaulting to
        /// LAYOUT_VERSION_MALWARE_SCAN; LoadFromStream rejects any version above it.
        /// </summary>
        public static readonly int MAX_BACKUP_LAYOUT_VERSION = AppDotConfig.GetAppSetting("LatestBackupLayoutVersion", LAYOUT_VERSION_MALWARE_SCAN);

        /// <summary>
        /// The backup date in the Unix form that is written to and read from the stream; BackupDate
        /// converts it on every access.
        /// </summary>
        private long backupDateUnix;

        private BackupLayoutDetail backupLayoutDetail;

        private IEnumerable<BackupLayoutDetail.Feature> backupLayoutFeatures;

        
        

        public BackupLayout(int version)
        {
            Version = version;
        }

        /// <summary>
        /// Path is set before loading so that load errors name the file; the stream is opened with
        /// shared access and disposed once loading ends.
        /// </summary>
        public BackupLayout(string path, params byte[][] keys)
        {
            Path = path;
            using (var stream = Renvinex.Utilities.Storage.ReadFile(path, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                LoadFromStream(stream, keys);
            }
        }

        public BackupLayout(Stream stream, params byte[][] keys)
        {
            // Streams that are not FileStreams get an empty Path, which only shows up in error
            // messages.
            Path = (stream as FileStream)?.Name ?? "";
            LoadFromStream(stream, keys);
        }

        [XmlIgnore]
        public string Path
        {
            get;
            set;
        }

        public int Version { get; internal set; }

        public Guid AccountGuid { get; set; }

        public Guid BackupSet { get; set; }

        public DateTime BackupDate
        {
            get { return Dates.UnixToDateTime(backupDateUnix); }
            set { backupDateUnix = value.ToUnix(); }
        }

        public string Detail { get; set; }

        public BackupLayoutDetail BackupLayoutDetail
        {
            get
            {
                // Parsed from Detail on first access and then cached, so setting Detail afterwards
                // does not change the returned object.
                return this.backupLayoutDetail ??
                       (this.backupLayoutDetail = BackupLayoutDetail.FromString(this.Detail));
            }
        }

        public IEnumerable<BackupLayoutDetail.Feature> Features
        {
            get
            {
                // Computed once from BackupLayoutDetail and kept, so later changes to Detail are
                // not reflected here either.
                if (this.backupLayoutFeatures == null)
                {
                    // Create the backup layout details
                    this.backupLayoutFeatures = this.BackupLayoutDetail.GetFeatures();
                }

                return this.backupLayoutFeatures;
            }
        }

        public bool CaseSensitive { get; set; }

        public KeyTable KeyTable { get; set; }

        public MountTable MountTable { get; set; }


        /// <summary>
        /// Get mount point statistics from the mount table.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, string>> MountPointStats
        {
            get
            {
                // A new dictionary is built on every read, keyed by IndexId; a later entry with
                // the same IndexId replaces an earlier one, and a null mount table gives an empty
                // dictionary.
                Dictionary<Guid, Dictionary<string, string>> mountPointStatsdict = new Dictionary<Guid, Dictionary<string, string>>();
                if (MountTable == null)
                {
                    return mountPointStatsdict;
                }

                foreach (MountTableEntry mte in this.MountTable)
                {
                    // note: the statistics could be null
                    mountPointStatsdict[mte.IndexId] = mte.Statistics;
                }
                return mountPointStatsdict;
            }
        }

        /// <summary>
        /// Recomputed on every read from a freshly built MountPointStats dictionary.
        /// </summary>
        public long TotalSize => new MountPointStatistics(this.MountPointStats).TotalSize;

        /// <summary>
        /// Reads from the stream's current position to its end: everything except the last four
        /// bytes is the layout body, and those four bytes are its CRC.
        /// </summary>
        public void LoadFromStream(Stream stream, params byte[][] keys)
        {
            var skipEncryptedParts = keys == null || keys.Length == 0;
            if (skipEncryptedParts)
            {
                logger.Debug("Not loading encrypted parts of the layout");
            }
            // Seeking is required because the body length is taken from Length minus Position.
            if (!stream.CanSeek)
            {
                throw new ArgumentException(Resources.Backup_layouts_can_only_be_loaded_from_seekable_streams,
                    "stream");
            }
            // Check CRC
            var scratchBuffer = BufferManager.TakeBuffer(0x10000);
            try
            {
            // The body is what remains minus the four-byte CRC; for example, a 1,000-byte stream
            // at position 0 yields a 996-byte body.
            var data = stream.ReadBytes((int)(stream.Length - stream.Position - 4));
            var crc = stream.ReadUInt32(scratchBuffer);
            var computedCrc = data.ToCrc();
            if (computedCrc != crc)
            {
                throw new InvalidDataException($"Layout file is corrupt (CRC mismatch) in {Path}");
            }
            // The body is parsed from memory in exactly the order SaveToStream writes it, and each
            // field's position depends on the fields before it.
            using (var ms = new MemoryStream(data, 0, data.Length, false, true))
            {
                var sig = ms.ReadInt64(scratchBuffer);
                if (sig != SIGNATURE)
                {
                    throw new InvalidDataException($"Invalid backup layout signature: {sig:x8} in {Path}");
                }
                var ver = ms.ReadInt32(scratchBuffer);
                // The accepted range is LAYOUT_VERSION_ESE through MAX_BACKUP_LAYOUT_VERSION,
                // inclusive.
                if (ver < LAYOUT_VERSION_ESE || ver > MAX_BACKUP_LAYOUT_VERSION)
                {
                    throw new InvalidDataException($"Invalid backup layout version: {ver} in {Path}");
                }
                Version = ver;
                AccountGuid = ms.ReadGuid(scratchBuffer);
                this.backupDateUnix = ms.ReadInt64(scratchBuffer);
                BackupSet = ms.ReadGuid(scratchBuffer);
                CaseSensitive = ms.ReadBool();
                // Only layouts at LAYOUT_VERSION_FEATURES_DETAIL or later carry the detail length
                // and string; earlier ones leave Detail null.
                if (ver >= LAYOUT_VERSION_FEATURES_DETAIL)
                {
                    var detailSize = ms.ReadInt32(scratchBuffer);
                    Detail = ms.ReadString(detailSize);
                }
                var keyTableSize = ms.ReadInt32(scratchBuffer);
                if (!skipEncryptedParts && keyTableSize > 0)
                {
                    using (var s = new MemoryStream(ms.ReadBytes(keyTableSize)))
                    {
                        // Normally we'll have one key set to try, but in the event that we had to change our encryption key, the use of the predecessor key might be required.
                        var keysToTry = new List<byte[]>(keys.Length * 2);
                        // Each non-null key is tried both as given and as a transport key derived
                        // from AccountGuid and the backup date, which is why those header fields
                        // must be read before the key table; null keys are skipped.
                        var backupDate = BackupDate;
                        foreach (var key in keys)
                        {
                            if (key != null)
                            {
                                keysToTry.Add(key);
                                keysToTry.Add(CryptoUtils.CalcTransportKey(AccountGuid, backupDate, key));
                            }
                        }
                        KeyTable = new KeyTable(s, keysToTry.ToArray());
                    }
                }
                else
                {
                    KeyTable = new KeyTable();
                }
                // The mount table is decrypted with the key that the key table yielded; it is
                // built empty, with the layout version, when no keys were given or its size is
                // zero.
                var mountTableSize = ms.ReadInt32(scratchBuffer);
                if (!skipEncryptedParts && mountTableSize > 0)
                {
                    this.MountTable = new MountTable(ms.ReadBytes(mountTableSize), KeyTable.Key, scratchBuffer, Version);
                }
                else
                {
                    this.MountTable = new MountTable(Version);
                }
            }
            }
            finally
            {
                // The pooled scratch buffer is returned even when a check above throws.
                BufferManager.ReturnBuffer(scratchBuffer);
            }
        }

        /// <summary>
        /// Mount entries whose scan results are null or empty do not count.
        /// </summary>
        private bool HasMalwareScans() => this.MountTable != null && this.MountTable.Any((m) => m.MalwareScanResults != null && m.MalwareScanResults.Any());

        private bool HasErasures() => this.MountTable != null && this.MountTable.Any((m) => m.Erasures.Any());

        /// <summary>
        /// KeyTable must be set before saving, since its SaveToStream and Key are used directly.
        /// The whole layout is built in memory first so that its CRC can be computed and appended.
        /// </summary>
        public void SaveToStream(Stream stream)
        {
            var buffer = BufferManager.TakeBuffer(0x10000);
            try
            {
            using (var outputStream = new MemoryStream())
            {
                // If the current layout version is less than LAYOUT_VERSION_DATA_ERASURE
                // but we have non-null erasures, then we must up the version number when saving
                // layout.
                int? overrideMountTableVersion = null;
                // Version is raised in place, so the object reports the new version after saving,
                // and malware scans take precedence: a version 9 layout with erasures becomes 11,
                // while one with scan results becomes 12.
                if (this.Version < LAYOUT_VERSION_MALWARE_SCAN && this.HasMalwareScans())
                {
                    this.Version = LAYOUT_VERSION_MALWARE_SCAN;
                    overrideMountTableVersion = this.Version;
                }
                else if (this.Version < LAYOUT_VERSION_DATA_ERASURE && this.HasErasures())
                {
                    this.Version = LAYOUT_VERSION_DATA_ERASURE;
                    overrideMountTableVersion = this.Version;
                }

                outputStream.WriteInt64(SIGNATURE, buffer);
                outputStream.WriteInt32(this.Version, buffer);
                outputStream.WriteGuid(AccountGuid, buffer);
                outputStream.WriteInt64(this.backupDateUnix, buffer);
                outputStream.WriteGuid(BackupSet, buffer);
                outputStream.WriteBool(CaseSensitive);

                // When the version was just raised from 9, this now writes a detail length (0 for
                // an empty Detail) that the loaded layout never had.
                if (this.Version >= LAYOUT_VERSION_FEATURES_DETAIL)
                {
                    if (Detail.IsNullOrEmpty())
                    {
                        outputStream.WriteInt32(0, buffer);
                    }
                    else
                    {
                        // The length prefix is the UTF-8 byte count, not the character count.
                        var data = Detail.ToUtf8();
                        outputStream.WriteInt32(data.Length, buffer);
                        outputStream.Write(data);
                    }
                }

                // Key table
                using (var s = new MemoryStream())
                {
                    KeyTable.SaveToStream(s);
                    // The length is written before the bytes so LoadFromStream can read exactly
                    // the table; only Length bytes of GetBuffer are copied because the buffer can
                    // be larger.
                    outputStream.WriteInt32((int)s.Length, buffer);
                    outputStream.Write(s.GetBuffer(), 0, (int)s.Length);
                }

                // Mount table
                if (this.MountTable == null)
                {
                    // A zero size makes LoadFromStream build an empty mount table.
                    outputStream.WriteInt32(0, buffer);
                }
                else
                {
                    using (var s = new MemoryStream())
                    {
                        // The override tells the mount table to write under the raised version; it
                        // stays null when no upgrade happened.
                        this.MountTable.SaveToStream(s, key: KeyTable.Key, scratchBuffer: buffer, updatedVersion: overrideMountTableVersion);
                        outputStream.WriteInt32((int)s.Length, buffer);
                        outputStream.Write(s.GetBuffer(), 0, (int)s.Length);
                    }
                }

                var outputBuffer = outputStream.GetBuffer();
                var outputLength = (int)outputStream.Length;
                // The checksum covers every byte from the signature on, which is what
                // LoadFromStream recomputes from everything before the trailing four bytes.
                var crc = CryptoUtils.ToCrc32.Invoke(outputBuffer, 0, outputLength);
                stream.Write(outputBuffer, 0, outputLength);
                stream.WriteUInt32(crc, buffer);
            }
            }
            finally
            {
                BufferManager.ReturnBuffer(buffer);
            }
        }
    }
}
