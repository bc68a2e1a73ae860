/*
 * Keeps one account's settings as a sorted list of name/value strings with case-insensitive keys,
 * loaded from a UTF-8 file and written back to it. Each typed property reads with
 * GetValueOrDefault and writes through SetValue, which records in dirtyLines every key changed
 * since the instance was built. SaveToFile checks the file's timestamp against the one noted at
 * load; if another writer has changed the file, it first takes that writer's values for every key
 * not changed here. It writes only when the bytes differ, then refreshes the timestamp.
 * GetOrCreate and SaveToFile share a cache keyed by the account folder name, which is bypassed
 * while MoveCopyInProgress is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using EasyCaching.Core;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using StringComparison = System.StringComparison;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Provides access to settings that are stored locally on the machine. 
    /// This is to ensure that some attributes can be readily available without
    /// a query to the storage browser.
    /// </summary>
    public class LocalSettings : SortedList<string, string>
    {
        /// <summary>
        /// Marks account properties among the settings; GetLocalProperties strips it and
        /// SetLocalProperties adds it, so "property.Region" is exposed as "Region".
        /// </summary>
        private const string ACCOUNT_PROPERTY_PREFIX = "property.";
        /// <summary>
        /// Last write time of the file when this instance read or wrote it; GetOrCreate compares it
        /// with the file to decide on a reload, and SaveToFile compares it to detect another
        /// writer.
        /// </summary>
        private DateTime dataOnDiskLastModified;
        /// <summary>
        /// Keys changed through SetValue, each mapped to its value before the first change (null if
        /// the key was absent); SaveToFile uses only the keys, to keep local values over disk
        /// values.
        /// </summary>
        private readonly SortedList<string, string> dirtyLines = new SortedList<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty settings with case-insensitive ordinal keys and an initial capacity of 10.
        /// </summary>
        public LocalSettings()
            :base(10, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Initializes a local settings file from a file source.
        /// </summary>
        /// <param name="fileName"></param>
        public LocalSettings(string fileName)
            :base(10, StringComparer.OrdinalIgnoreCase)
        {
            // With no file the instance stays empty, DataOnDisk stays null and the timestamp keeps
            // its default.
            if(!Storage.FileSystem.Exists(fileName))
            {
                return;
            }

            // The out argument fills the timestamp that GetOrCreate and SaveToFile later compare
            // against.
            this.DataOnDisk = Storage.ReadFileContentsWithRetry(fileName, out this.dataOnDiskLastModified, retryDelay: 5000);
            this.AddNameValueList(Conversion.FromUtf8(this.DataOnDisk));
        }

        /// <summary>
        /// Creates a <see cref="LocalSettings"/> from the string and comparer passed in.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="comparer"></param>
        public LocalSettings(string settings, IComparer<string> comparer)
            :base(10, comparer)
        {
            // Parses the text directly; unlike the other constructors the caller picks the key
            // comparer, and no file timestamp or DataOnDisk is set.
            this.AddNameValueList(settings);
        }

        /// <summary>
        /// Returns the cached settings for the account unless missing or older than the file, in
        /// which case it reloads from disk and may cache the result for a day.
        /// </summary>
        public static LocalSettings GetOrCreate(string settingsPath, string accountGuid = null)
        {
            if(settingsPath == null)
            {
                throw new ArgumentNullException(nameof(settingsPath));
            }

            if(accountGuid == null)
            {
                // The account id defaults to the name of the folder holding the file, e.g.
                // "x/abc/settings" gives "abc".
                accountGuid = Path.GetFileName(Path.GetDirectoryName(settingsPath));
            }

            // A null cache or a cache miss both leave localSettings null, which forces a read from
            // disk.
            LocalSettings localSettings = SSManager.Instance.LocalSettingsCache?.Get<LocalSettings>(accountGuid)?.Value;

            // Reloads when the file was written after the cached copy recorded its timestamp, so
            // external edits are picked up.
            if(localSettings == null || localSettings.dataOnDiskLastModified < File.GetLastWriteTimeUtc(settingsPath)) 
            {
                localSettings = new LocalSettings(settingsPath);

                // A file holding one entry or less, or one marked for a move/copy, is returned but
                // not cached, so the next call reads the file again.
                if(localSettings.Count > 1 && !localSettings.MoveCopyInProgress)
                {
                    SSManager.Instance.LocalSettingsCache?.Set(accountGuid, localSettings, TimeSpan.FromDays(1));
                }
            }

            return localSettings;
        }

        public string AccountType
        {
            // An absent key reads as "Backup".
            get { return this.GetValueOrDefault("AccountType", "Backup"); }
            set { this.SetValue("AccountType", value); }
        }

        public string FixedKey
        {
            get { return this.GetValueOrDefault("Fixed"); }
        }

        public string SyncToken
        {
            get { return this.GetValueOrDefault("SyncToken"); }
            set { this.SetValue("SyncToken", value); }
        }

        public string LastBackupSessionID
        {
            get { return this.GetValueOrDefault("LastBackupSessionID"); }
            set { this.SetValue("LastBackupSessionID", value); }
        }

        public int LastClientIndexVersion
        {
            // An absent key reads as version 3.
            get { return this.GetValueOrDefault("LastClientIndexVersion", 3); }
            set { this.SetValue("LastClientIndexVersion", value.ToInvariantString()); }
        }

        public int BackupAttempts
        {
            get { return this.GetValueOrDefault("BackupAttempts", 0); }
            set { this.SetValue("BackupAttempts", value.ToInvariantString()); }
        }

        public long DataSelected
        {
            get { return this.GetValueOrDefault("SelectedSize", 0L); }
            set { this.SetValue("SelectedSize", value.ToInvariantString()); }
        }

        public long ProtectedSize
        {
            get { return this.GetValueOrDefault("ProtectedSize", 0L); }
            set { this.SetValue("ProtectedSize", value.ToInvariantString()); }
        }

        public long ProtectedSizeLB
        {
            get { return this.GetValueOrDefault("ProtectedSizeLB", 0L); }
            set { this.SetValue("ProtectedSizeLB", value.ToInvariantString()); }
        }

        public long ProtectedCountLB
        {
            get { return this.GetValueOrDefault("ProtectedCountLB", 0L); }
            set { this.SetValue("ProtectedCountLB", value.ToInvariantString()); }
        }

        public long SmallFileCount
        {
            get { return this.GetValueOrDefault("SmallFileCount", 0L); }
            set { this.SetValue("SmallFileCount", value.ToInvariantString()); }
        }

        public long SelectedCount
        {
            get { return this.GetValueOrDefault("SelectedCount", 0L); }
            set { this.SetValue("SelectedCount", value.ToInvariantString()); }
        }

        public long BackupCount
        {
            get { return this.GetValueOrDefault("BackupCount", 0L); }
            set { this.SetValue("BackupCount", value.ToInvariantString()); }
        }

        public long IndexSize
        {
            get { return this.GetValueOrDefault("IndexSize", 0L); }
            set { this.SetValue("IndexSize", value.ToInvariantString()); }
        }

        public long AgentFilesSize
        {
            get { return this.GetValueOrDefault("AgentFilesSize", 0L); }
            set { this.SetValue("AgentFilesSize", value.ToInvariantString()); }
        }

        public long OnDiskSize
        {
            get { return this.GetValueOrDefault("OnDiskSize", 0L); }
            set { this.SetValue("OnDiskSize", value.ToInvariantString()); }
        }

        public long OnDiskSizeDup
        {
            // With no separate value stored, this falls back to OnDiskSize, so the two agree until
            // one is set.
            get { return this.GetValueOrDefault("OnDiskSizeDup", this.OnDiskSize); }
            set { this.SetValue("OnDiskSizeDup", value.ToInvariantString()); }
        }

        public long OnDiskFootprint
        {
            get { return this.GetValueOrDefault("OnDiskFootprint", 0L); }
            set { this.SetValue("OnDiskFootprint", value.ToInvariantString()); }
        }

        public long FileCount
        {
            get { return this.GetValueOrDefault("FileCount", 0L); }
            set { this.SetValue("FileCount", value.ToInvariantString()); }
        }

        public DateTime OnDiskFootprintTimestamp
        {
            // Dates are stored as text in the "r" pattern, which holds whole seconds only;
            // fractions of a second are lost on a round trip, which is why CheckIfFirstScan also
            // compares a truncated date.
            get { return Conversion.ToDateTime(this.GetValueOrDefault("OnDiskFootprintTimestamp"), "r"); }
            set { this.SetValue("OnDiskFootprintTimestamp", value.ToString("r")); }
        }

        public long BriefTotal
        {
            get { return this.GetValueOrDefault("BriefTotal", 0L); }
            set { this.SetValue("BriefTotal", value.ToInvariantString()); }
        }

        public long BriefOnDisk
        {
            get { return this.GetValueOrDefault("BriefOnDisk", 0L); }
            set { this.SetValue("BriefOnDisk", value.ToInvariantString()); }
        }

        public long HSMExportedSize
        {
            get { return this.GetValueOrDefault("HSMExportedSize", 0L); }
            set { this.SetValue("HSMExportedSize", value.ToInvariantString()); }
        }

        public long HSMExportedCount
        {
            get { return this.GetValueOrDefault("HSMExportedCount", 0L); }
            set { this.SetValue("HSMExportedCount", value.ToInvariantString()); }
        }

        public DateTime LastBackupDate
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("LastBackupDate"), "r"); }
            set { this.SetValue("LastBackupDate", value.ToString("r")); }
        }

        public DateTime LastScanDate
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("LastScanDate"), "r"); }
            set { this.SetValue("LastScanDate", value.ToString("r")); }
        }

        public string FirstScan
        {
            get { return this.GetValueOrDefault("FirstScan"); }
            set { this.SetValue("FirstScan", value); }
        }

        public bool HsmAllBackups
        {
            get { return this.GetValueOrDefault("HsmAllBackups", false); }
            // Stored with bool.ToString, so the file holds "True" or "False".
            set { this.SetValue("HsmAllBackups", value.ToString()); }
        }

        public DateTime LastMirrorDate
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("LastMirrorDate"), "r"); }
            set { this.SetValue("LastMirrorDate", value.ToString("r")); }
        }

        public string LastMirrorServer
        {
            get { return this.GetValueOrDefault("LastMirrorServer"); }
            set { this.SetValue("LastMirrorServer", value); }
        }

        public DateTime MirrorLastSync
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("MirrorLastSync"), "r"); }
            set { this.SetValue("MirrorLastSync", value.ToString("r")); }
        }

        public DateTime MirrorLastIndexSync
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("MirrorLastIndexSync"), "r"); }
            set { this.SetValue("MirrorLastIndexSync", value.ToString("r")); }
        }

        public string MirrorUser
        {
            get { return this.GetValueOrDefault("MirrorUser"); }
            set { this.SetValue("MirrorUser", value); }
        }

        public int HoursToKeepDeletedAccounts
        {
            // An absent key reads as -1.
            get { return this.GetValueOrDefault("HoursToKeepDeletedAccounts", -1); }
            set { this.SetValue("HoursToKeepDeletedAccounts", value.ToInvariantString()); }
        }

        public int HoursToKeepDeletedAccountsOnMirror
        {
            get { return this.GetValueOrDefault("HoursToKeepDeletedAccountsOnMirror", -1); }
            set { this.SetValue("HoursToKeepDeletedAccountsOnMirror", value.ToInvariantString()); }
        }

        public string SnapshotDir
        {
            get { return this.GetValueOrDefault("SnapshotDir"); }
            set { this.SetValue("SnapshotDir", value); }
        }

        public bool DataIndexPending
        {
            get { return this.GetValueOrDefault("DataIndexPending", false); }
            set { this.SetValue("DataIndexPending", value.ToString()); }
        }

        public bool OrphanFilesMayBePresent
        {
            get { return this.GetValueOrDefault("OrphanFilesMayBePresent", false); }
            set { this.SetValue("OrphanFilesMayBePresent", value.ToString()); }
        }

        public bool LastRollUpContainedLegacyFiles
        {
            // Absent reads as true, and the setter removes the key for true, so only a false value
            // is ever written to the file.
            get { return this.GetValueOrDefault("LastRollUpContainedLegacyFiles", true); }
            set { this.SetValue("LastRollUpContainedLegacyFiles", value ? null : false.ToString()); }
        }

        public DeleteReason DeleteReason
        {
            get { return Conversion.ToEnum<DeleteReason>(this.GetValueOrDefault("DeleteReason", DeleteReason.FromBrowser.ToString())); }
            set { this.SetValue("DeleteReason", value.ToString()); }
        }

        public IntegrityCheckLevel IntegrityCheckLevelAfterLastFailedRollUp
        {
            get { return Conversion.ToEnum<IntegrityCheckLevel>(this.GetValueOrDefault("IntegrityCheckLevelAfterLastFailedRollUp", IntegrityCheckLevel.None.ToString())); }
            // Setting None removes the key, which reads back as None through the default, keeping
            // the file free of default entries.
            set { this.SetValue("IntegrityCheckLevelAfterLastFailedRollUp", value == IntegrityCheckLevel.None ? null : value.ToString()); }
        }

        public ConversionStage ConversionStage
        {
            get { return Conversion.ToEnum<ConversionStage>(this.GetValueOrDefault("ConversionStage", ConversionStage.NotInProgress.ToString())); }
            // Same pattern: NotInProgress is stored as an absent key and read back through the
            // default.
            set { this.SetValue("ConversionStage", value == ConversionStage.NotInProgress ? null : value.ToString()); }
        }

        public DateTime LastArchiveDate
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("LastArchiveDate"), "r"); }
            set { this.SetValue("LastArchiveDate", value.ToString("r")); }
        }

        /// <summary>
        /// Raw bytes as last read from or written to the file by this instance; null when no file
        /// existed at construction and nothing was saved yet.
        /// </summary>
        public byte[] DataOnDisk { get; private set; }

        public bool MoveCopyInProgress
        {
            get { return this.GetValueOrDefault("MoveCopyInProgress", false); }
            set { this.SetValue("MoveCopyInProgress", value.ToString()); }
        }

        public DateTime DataLastVerified
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("DataLastVerified"), "r"); }
            set { this.SetValue("DataLastVerified", value.ToString("r")); }
        }

        public DateTime DataVerificationPaused
        {
            get { return Conversion.ToDateTime(this.GetValueOrDefault("DataVerificationPaused"), "r"); }
            set { this.SetValue("DataVerificationPaused", value.ToString("r")); }
        }

        public Thumbprint DataVerificationPausedThumbprint
        {
            get
            {
                // No stored entry gives a null thumbprint; otherwise the hex text is decoded back
                // into bytes.
                if(!this.TryGetValue("DataVerificationPausedThumbprint", out string val))
                {
                    return null;
                }

                return new Thumbprint(val.HexToBytes());
            }
            set
            {
                // A null thumbprint or one with null bytes removes the key, so the getter then
                // returns null.
                if(value == null || value.Value == null)
                {
                    this.SetValue("DataVerificationPausedThumbprint", null);
                    return;
                }

                this.SetValue("DataVerificationPausedThumbprint", value.Value.ToHex());
            }
        }

        public int DataVerificationPausedCorruptCount
        {
            get { return this.GetValueOrDefault("DataVerificationPausedCorruptCount", 0); }
            set { this.SetValue("DataVerificationPausedCorruptCount", value.ToInvariantString()); }
        }

        public bool DataVerificationPausedFixesRequired
        {
            get { return this.GetValueOrDefault("DataVerificationPausedFixesRequired", false); }
            set { this.SetValue("DataVerificationPausedFixesRequired", value.ToString()); }
        }

        public string StorageServerIpPort
        {
            // An absent key reads as an empty string instead of null.
            get { return this.GetValueOrDefault("StorageServerIpPort", string.Empty); }
            set { this.SetValue("StorageServerIpPort", value); }
        }

        public bool PatchBetweenRollUps
        {
            // Without a per-account value this follows the server-wide setting, so changing that
            // setting affects every account that never stored its own.
            get { return this.GetValueOrDefault("PatchBetweenRollUps", SSGlobals.Settings.PatchBetweenRollUps); }
            set { this.SetValue("PatchBetweenRollUps", value.ToString()); }
        }

        /// <summary>
        /// Writes the settings to fileName after merging in changes another writer made since this
        /// instance last read or wrote the file, skips the write when the bytes would not change,
        /// and updates the cache.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            // Get the existing file on disk and check if someone else (Login Helper) got there first
            byte[] dataOnDiskBeforeSave;
            if(Storage.FileSystem.Exists(fileName))
            {
                dataOnDiskBeforeSave = Storage.ReadFileContentsWithRetry(fileName, out DateTime diskModified, retryDelay: 5000);
                // A differing timestamp means the file was rewritten by someone else after this
                // instance last touched it.
                if(diskModified != this.dataOnDiskLastModified)
                {
                    // A throwaway instance used only to parse the current disk contents into
                    // name/value pairs.
                    LocalSettings diskSettings = new LocalSettings
                    {
                        DataOnDisk = dataOnDiskBeforeSave,
                        dataOnDiskLastModified = diskModified
                    };
                    diskSettings.AddNameValueList(Conversion.FromUtf8(dataOnDiskBeforeSave));

                    // Copy over any new settings that we don't have dirty lines for
                    foreach(KeyValuePair<string, string> setting in diskSettings)
                    {
                        // Keys changed locally keep the local value; every other key takes the
                        // disk value. A key that exists here but was removed on disk is kept,
                        // since only disk keys are visited.
                        if(!this.dirtyLines.ContainsKey(setting.Key))
                        {
                            this[setting.Key] = setting.Value;
                        }
                    }
                }
            }
            else
            {
                // With no file on disk there is nothing to compare against, so the write always
                // happens.
                dataOnDiskBeforeSave = null;
            }

            // Same folder-name rule as GetOrCreate; the cache is touched only when this name
            // parses as a GUID.
            string accountGuid = Path.GetFileName(Path.GetDirectoryName(fileName));

            if(Comparison.IsGuid(accountGuid) && this.MoveCopyInProgress)
            {
                // remove the cache item for the settings if a move/copy is in progress, the settings file might be changed externally during this state, so we don't want to cache it yet, this will be cached at the
                // end of the move copy client operation when MoveCopyInProgress has been changed to false
                SSManager.Instance.LocalSettingsCache?.Remove(accountGuid);
            }

            // Serializes the merged settings to UTF-8 so they can be compared byte for byte with
            // the file.
            byte[] dataOnDiskAfterSave = Conversion.ToUtf8(this.ToNameValueLines().ToSingleLine());

            // Don't re-save the file if the data has not changed
            if(dataOnDiskBeforeSave != null && dataOnDiskBeforeSave.ContentsEquals(dataOnDiskAfterSave))
            {
                return;
            }

            // The write retries with a 5000 ms delay, as the reads do.
            Storage.WriteFileContentsWithRetry(fileName, dataOnDiskAfterSave, retryDelay: 5000);

            this.DataOnDisk = dataOnDiskAfterSave;

            // Records the file's new timestamp so a later GetOrCreate or SaveToFile does not treat
            // this write as a foreign change; if the entry cannot be read the old timestamp stays.
            FileInformation fileInformation = Storage.FileSystem.GetEntry(fileName);
            if(fileInformation != null)
            {
                this.dataOnDiskLastModified = fileInformation.LastWriteTimeUtc;
            }

            // Caches under the same rule GetOrCreate applies: more than one entry and no move/copy
            // in progress.
            if(Comparison.IsGuid(accountGuid) && this.Count > 1 && !this.MoveCopyInProgress)
            {
                // only cache it if it contains contents besides [Lines]
                SSManager.Instance.LocalSettingsCache?.Set(accountGuid, this, TimeSpan.FromDays(1));
            }
        }

        /// <summary>
        /// Changes or removes one key, first recording its original value in dirtyLines so
        /// SaveToFile keeps this change when it merges with disk; a null value removes the key.
        /// </summary>
        internal void SetValue(string key, string value)
        {
            string origValue;

            // An unchanged value is not marked dirty, so a later merge can still take the disk
            // value for that key.
            if(this.TryGetValue(key, out origValue) && origValue == value)
            {
                return;
            }

            // Only the first original is kept; setting A to 1 then to 2 leaves the value recorded
            // before 1.
            if(!this.dirtyLines.ContainsKey(key))
            {
                this.dirtyLines[key] = origValue;
            }

            if(value != null)
            {
                this[key] = value;
            }
            else
            {
                // Removing an absent key does nothing, but the key is still marked dirty above, so
                // a value written on disk by another writer will not be copied in.
                this.Remove(key);
            }
        }

        public Dictionary<string, string> GetLocalProperties()
        {
            // Prefix matching ignores case, and the returned dictionary uses default comparison,
            // e.g. "Property.Owner" with value "x" becomes Owner = x.
            return this.Where(kv => kv.Key.StartsWith(ACCOUNT_PROPERTY_PREFIX, 
                        StringComparison.InvariantCultureIgnoreCase))
                .ToDictionary(kv => kv.Key.Substring(ACCOUNT_PROPERTY_PREFIX.Length),
                              kv => kv.Value);
        }

        public void SetLocalProperties(IDictionary<string, string> properties)
        {
            // Each key gets the prefix and goes through SetValue, so a null value removes that
            // property and the change is marked dirty.
            properties.ToDictionary(kv => ACCOUNT_PROPERTY_PREFIX + kv.Key, kv => kv.Value)
                      .ForEach(newSetting => this.SetValue(newSetting.Key, newSetting.Value));
        }

        /// <summary>
        /// Determines if this is the first scan of the account.
        /// </summary>
        /// <param name="scanDate"></param>
        /// <param name="valueChanged">Returns if the FirstScan value changed. This will be true if this is the first time this method is being called for the current scan. Use this to know if the client needs to be updated.</param>
        /// <returns></returns>
        public bool CheckIfFirstScan(DateTime scanDate, out bool valueChanged)
        {
            // FirstScan holds nothing before the first scan, the first scan's date in "r" text
            // during it, and "Completed" afterwards.
            string firstScanDate = this.FirstScan;

            // No value yet: this scan is the first, so its date is stored and the caller is told
            // the value changed.
            if(firstScanDate.IsNullOrWhiteSpace())
            {
                this.FirstScan = scanDate.ToString("r");
                valueChanged = true;
                return true;
            }

            if(firstScanDate.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                valueChanged = false;
                return false;
            }

            DateTime parsedDate = Conversion.ToDateTime(firstScanDate, "r");
            // The stored text has no fractions of a second, so a scanDate of 10:00:00.750 matches
            // a stored 10:00:00 only through Truncate.
            if(parsedDate == scanDate || this.Truncate(scanDate) == parsedDate)
            {
                // situations where these dates match also means that the status has not yet changed, this can happen from a client and on the SS with copy move.
                valueChanged = false;
                return true;
            }

            // A scan with a different date means the first scan is over; the marker is set so
            // every later call returns false without parsing.
            this.FirstScan = "Completed";
            valueChanged = true;
            return false;
        }

        private DateTime Truncate(DateTime dateTime)
        {
            // Drops the sub-second part while keeping Kind; with 10,000,000 ticks per second,
            // 12,345,678,901 ticks lose 5,678,901 and become 12,340,000,000.
            return new DateTime(dateTime.Ticks - (dateTime.Ticks % TimeSpan.TicksPerSecond), dateTime.Kind);
        }

        /// <summary>
        /// Deletes a fixed set of keys from any settings dictionary; absent keys are skipped, and
        /// case matching follows the dictionary's own comparer.
        /// </summary>
        public static void RemoveUnwantedSettings(IDictionary<string, string> settings)
        {
            settings.Remove("OnDiskSize");
            settings.Remove("OnDiskSizeDup");
            settings.Remove("IndexSize");
            settings.Remove("OrphanFilesMayBePresent");
            settings.Remove("MirrorUser");
            settings.Remove("OnDiskFootprint");
            settings.Remove("OnDiskFootprintTimestamp");
            settings.Remove("ConversionStage");
            settings.Remove("MirrorLastIndexSync");
            settings.Remove("DataLastVerified");
            settings.Remove("LastMirrorDate");
            settings.Remove("LastMirrorServer");
            settings.Remove("MoveCopyInProgress");
            settings.Remove("AccountType");
        }
    }
}
