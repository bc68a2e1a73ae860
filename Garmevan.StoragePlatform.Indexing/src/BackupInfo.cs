using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// High-level information about a backup.
    /// </summary>
    public class BackupInfo : EntityInfoBase<BackupInfo>, IBackupInfo, IRestorePoint
    {
        /// <summary>
        /// This is the fixed-width date stem of Gen2 file names and is also used by FileName, so
        /// parsing and formatting stay matched.
        /// </summary>
        public const string DATE_FORMAT = "yyyyMMddHHmmss";

        public static readonly Guid DefaultBackupSetGuid = new Guid("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// The all-ones GUID marks a Gen2 rollup; IsRollup checks against it for non-Gen3 backups.
        /// </summary>
        private static readonly Guid rollUpBackupSetGuid = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
        private Dictionary<Guid, Dictionary<string, string>> mountPointStats;
        private BackupLayout layout;

        [XmlIgnore]
        public override string DisplayName { get; } = "Backup";

        /// <summary>
        /// Instantiates a new instance of <seealso cref="BackupInfo"/>.
        /// </summary>
        public BackupInfo() : base(caching: false)
        {
            BackupSet = DefaultBackupSetGuid;
            Extension = ".index";
        }

        /// <summary>
        /// Instantiates a new instance of <seealso cref="BackupInfo"/>.
        /// </summary>
        public BackupInfo(string backupsPath, DateTime backupDate) : base(caching: false)
        {
            var backupDir = Formatting.CombinePath(backupsPath, Conversion.ToFileName(backupDate));
            // The parent folder is checked only after a failure, so the error names whichever
            // level is actually missing.
            if (!Directory.Exists(backupDir))
            {
                if (!Directory.Exists(backupsPath)) { throw new DirectoryNotFoundException(Properties.Resources.Backups_directory_does_not_exist__ + backupsPath); }
                throw new DirectoryNotFoundException(Properties.Resources.Backup_directory_does_not_exist__ + backupDir);
            }

            IsGen3 = true;
            FullPath = backupDir;
            Date = backupDate;
            Extension = string.Empty;
        }

        /// <summary>
        /// Constructs the backup information based on the path and name
        /// of a backup file.
        /// </summary>
        /// <param name="fileNameOrPath">The path to a backup file; Gen2 or
        /// later, which represents the snapshot of the system at the
        /// time the backup was created.</param>
        /// <exception cref="FormatException">If one or more of the
        /// specified backup files do not make up a valid set of backup
        /// files.</exception>
        /// <exception cref="ArgumentException">If the name of the
        /// specified file is not a valid backup index.</exception>
        public BackupInfo(string fileNameOrPath) : base(caching: false)
        {
            // A path that is an existing directory is treated as Gen3 and its folder name must be
            // the date; any other path is parsed as a Gen2 file name.
            if (Directory.Exists(fileNameOrPath))
            {
                IsGen3 = true;

                var name = Path.GetFileName(fileNameOrPath);
                Date = Conversion.ToDateTime(name);

                if (Date == DateTime.MinValue) { throw new ArgumentException(string.Format(Properties.Resources.Invalid_backup_date_format___0_, name), nameof(fileNameOrPath)); }
                FullPath = fileNameOrPath;
                Extension = string.Empty;

                return;
            }

            IsGen3 = false;

            var fileName = Path.GetFileName(fileNameOrPath);
            if (fileName == null) { throw new ArgumentNullException(nameof(fileNameOrPath)); }

            var directory = Path.GetDirectoryName(fileNameOrPath);

            if (null != directory)
                FullPath = fileNameOrPath;

            // Gen2 names have the form date[.setGuid][.ext...], for example
            // 20160301101146.<guid>.index.ToAdd.
            var nameParts = fileName.Split('.');

            Date = Conversion.ToDateTime(nameParts[0], DATE_FORMAT);
            // A name with no dot part at all is treated as a rollup with no extension.
            if (nameParts.Length < 2)
            {
                BackupSet = rollUpBackupSetGuid;
                Extension = string.Empty;
                return;
            }

            if (Comparison.IsGuid(nameParts[1]))
            {
                BackupSet = new Guid(nameParts[1]);

                //Remove the date and guid from the
                //split string. This uses up indices
                //0 and 1 and so that's where we need
                //to start parsing.
                nameParts = nameParts.Skip(2).ToArray();
            }
            else
            {
                // When there is no set GUID, a backup dated at the end of a month's last day
                // counts as a rollup; for example, 2016-03-31 23:59:59 would qualify, while any
                // other date goes to the default set.
                BackupSet = (Dates.NearlyEquals(Date, Dates.EndOfDay(Dates.LastDayOfMonth(Date))))
                    ? rollUpBackupSetGuid : DefaultBackupSetGuid;

                //Remove the date from the split string.
                //This uses up index 0 and so that's where
                //we need to start parsing.
                nameParts = nameParts.Skip(1).ToArray();
            }

            // The leftover parts are rejoined, so index.ToAdd becomes the extension
            // ".index.ToAdd".
            Extension = nameParts.Length > 0 ? "." + string.Join(".", nameParts) : string.Empty;
        }

        public BackupInfo(FileInformation fileInfo, bool caching = true) : base(caching)
        {
            if (!fileInfo.IsDirectory) { throw new ArgumentException("Only Gen-3 or later backup directories are supported", nameof(fileInfo)); }

            var strictDate = fileInfo.Name;
            Date = Conversion.ToDateTime(strictDate);
            if (Date == DateTime.MinValue) { throw new ArgumentException(string.Format(Properties.Resources.Invalid_backup_date_format___0_, fileInfo.FullPath), nameof(fileInfo)); }

            FullPath = fileInfo.FullPath;
            Extension = string.Empty;
            IsGen3 = true;
        }

        /// <summary>
        /// Provides the backup layout representing the structure on disk of the backup.
        /// </summary>
        [XmlIgnore]
        public BackupLayout Layout
        {
            get
            {
                // The layout is built lazily and only once a DataKey has been supplied; until then
                // this returns null, and MountPointStats and Detail return null too.
                if (layout == null && DataKey != null)
                {
                    if (layout == null)
                    {
                        layout = new BackupLayout(LayoutPath, new[] { DataKey });
                    }
                }

                return layout;
            }
            internal set
            {
                layout = value;
            }
        }

        /// <summary>
        /// BackupSet|DataSet of the back; may dictate its type (Full/Differential/Incremental).
        /// </summary>
        public Guid BackupSet { get; set; }

        /// <summary>
        /// Extension, if and only if this is a Gen2 backup.
        /// </summary>
        [XmlIgnore]
        public string Extension { get; set; }

        /// <summary>
        /// True if this backup occupies a folder (Gen3+), false otherwise.
        /// </summary>
        [XmlIgnore]
        public bool IsGen3 { get; private set; }

        /// <summary>
        /// Provides a key to decrypt the backup layout.
        /// </summary>
        [XmlIgnore]
        public byte[] DataKey { private get; set; }

        /// <summary>
        /// Path to the .layout file.
        /// </summary>
        [XmlIgnore]
        public string LayoutPath
        {
            get
            {
                var layoutName = Conversion.ToFileName(Date) + ".layout";        //yyyymmddHHmmss.Layout
                return Formatting.CombinePath(FullPath, layoutName);
            }
        }

        /// <summary>
        /// Returns true if the .layout file is not null and exists on disk.
        /// A .layout file should exists for every backup.
        /// </summary>
        [XmlIgnore]
        public bool LayoutExists
        {
            get
            {
                return FileSystem.FileExists(LayoutPath);
            }
        }

        /// <summary>
        /// Gets whether the backup is a DefaultBackupSet or not.
        /// </summary>
        public bool IsDefaultBackupSet
        {
            get
            {
                return BackupSet.Equals(DefaultBackupSetGuid);
            }
            set
            {
                if (value) { BackupSet = DefaultBackupSetGuid; }
            }
        }

        /// <summary>
        /// Gets whether the backup is a RollUp or not.
        /// </summary>
        public bool IsRollup
        {
            get
            {
                if (!IsGen3)
                {
                    return BackupSet.Equals(rollUpBackupSetGuid);
                }

                // For Gen3 backups the rollup flag is stored in metadata rather than in the set
                // GUID.
                return GetMetaFlag("IsRollUp", defaultValue: false);
            }
            set
            {
                if (IsGen3)
                {
                    // The metadata is written first; after that the folder attribute is switched
                    // to ReadOnly for a rollup or Normal otherwise.
                    SetMetaValue("IsRollUp", false, value);

                    var attribute = value ? FileAttributes.ReadOnly : FileAttributes.Normal;
                    File.SetAttributes(FullPath, attribute);

                    return;
                }

                // For Gen2, setting false leaves BackupSet unchanged, so an existing rollup stays
                // a rollup.
                if (value) { BackupSet = rollUpBackupSetGuid; }
            }
        }

        public DateTime? PatchedAgainst
        {
            get
            {
                var meta = GetMetaValue(nameof(PatchedAgainst), default(DateTime?)?.ToString());
                if (meta == null)
                {
                    return null;
                }

                return Conversion.ToDateTime(meta);
            }
            set
            {
                // The date is stored as yyyyMMddHHmmss text, and null is stored as an empty
                // string.
                SetMetaValue(nameof(PatchedAgainst), string.Empty, value.HasValue ? Conversion.ToFileName(value.Value) : string.Empty);
            }
        }

        public bool IsHsm
        {
            get
            {
                return GetMetaFlag("IsHSM", defaultValue: false);
            }
            set
            {
                SetMetaValue("IsHSM", defaultValue: false, value: value);
            }
        }

        public bool IsTransferPending
        {
            get
            {
                return GetMetaFlag(nameof(IsTransferPending), defaultValue: false);
            }
            set
            {
                SetMetaValue(nameof(IsTransferPending), defaultValue: false, value: value);
            }
        }

        public DateTime? LastMalwareScanDate
        {
            get
            {
                var meta = GetMetaValue(nameof(LastMalwareScanDate), default(DateTime?)?.ToString());
                if (meta == null)
                {
                    return null;
                }

                return Conversion.ToDateTime(meta);
            }
            set
            {
                SetMetaValue(nameof(LastMalwareScanDate), string.Empty, value.HasValue ? Conversion.ToFileName(value.Value) : string.Empty);
            }
        }

        public string LastMalwareScanBy
        {
            get
            {
                return GetMetaValue(nameof(LastMalwareScanBy), default(string));
            }
            set
            {
                SetMetaValue(nameof(LastMalwareScanBy), defaultValue: default(string), value: value);
            }
        }

        /// <summary>
        /// Gets the file name of the backup.
        /// </summary>
        /// <value>The file name.</value>
        [XmlIgnore]
        public string FileName
        {
            get
            {
                if (IsGen3)
                {
                    return Path.GetFileName(FullPath);
                }

                // Extension is filled in with ".index" when it is missing, so this getter can
                // change state.
                if (Extension == null) { Extension = ".index"; }

                // Rebuilds the Gen2 name, for example 20160301101146.<set guid>.index; note that a
                // default-set backup still includes its all-zero GUID here.
                return $"{Date.ToString(DATE_FORMAT)}.{BackupSet.ToString("D")}{Extension}";
            }
        }

        /// <summary>
        /// Any backup marked this way is not eligible for deletion due to being
        /// referenced by a currently running job.
        /// </summary>
        [XmlIgnore]
        public bool Retain { get; set; }

        /// <summary>
        /// Date of the backup to patch against (i.e. this is a rollup or a patch
        /// which needs to be merged into the full backup with this date).
        /// </summary>
        [XmlIgnore]
        public DateTime? ToPatchAgainst { get; set; }

        /// <summary>
        /// True if we plan to move this backup to some HSM repository.
        /// </summary>
        [XmlIgnore]
        public bool ToHsm { get; set; }

        /// <summary>
        /// Time zone (IANA id) in which the retention engine counts this backup's days and months.
        /// </summary>
        [XmlIgnore]
        public string IanaTimeZoneId { get; set; } = "UTC";

        /// <summary>
        /// Provides the backup folder's mount point indexes.
        /// </summary>
        /// <param name="includeToAddIndexes">Include all .ToAdd mount point indexes.</param>
        /// <param name="includeAddedIndexes">Include all .Added mount point indexes.</param>
        /// <returns></returns>
        public IEnumerable<FileInformation> GetMountPointIndexes(bool includeToAddIndexes = false, bool includeAddedIndexes = false)
        {
            var files = FileSystem.GetEntries(
                FullPath,
                ReturnDirectories.Exclude,
                SearchOption.TopDirectoryOnly)
                .Where(file =>
                    file.ExtensionIs(".index") ||
                    (file.ExtensionIs(".ToAdd") & includeToAddIndexes) ||
                    (file.ExtensionIs(".Added") & includeAddedIndexes)
                ).ToList();


            return files;
        }

        public bool HasFilter(string backupDir)
        {
            var filter = Path.ChangeExtension(Formatting.CombinePath(backupDir, FileName), ".filter");
            return File.Exists(filter);
        }

        public Dictionary<Guid, Dictionary<string, string>> MountPointStats
        {
            get
            {
                if (mountPointStats == null)
                {
                    mountPointStats = Layout?.MountPointStats;
                }

                return mountPointStats;
            }
        }

        private string detail = null;
        /// <summary>
        /// Additional description set when this backup is created.
        /// </summary>
        public string Detail
        {
            get
            {
                if (detail == null)
                {
                    detail = Layout?.Detail;
                }

                return detail;
            }
        }

        #region static methods

        /// <summary>
        /// Finds all backups in the specified local directory
        /// </summary>
        /// <param name="backupsDir"></param>
        /// <param name="backupSet"></param>
        /// <param name="includePendingIndexes"></param>
        /// <param name="includeAddedIndexes"></param>
        /// <param name="includeLegacyIndexes"></param>
        /// <param name="includeRollups">False leaves rollups out.</param>
        /// <param name="showOldFormatBackups">Also lists legacy (.dat) indexes, as includeLegacyIndexes does.</param>
        /// <param name="showFailedBackups">Also lists backup folders that hold no layout file.</param>
        /// <param name="showTransferPending">False leaves out backups whose data transfer is pending.</param>
        /// <param name="showFinalizePending">False leaves out backups whose finalisation is pending.</param>
        /// <returns></returns>
        public static List<BackupInfo> GetBackups(string backupsDir, Guid? backupSet = null, bool includePendingIndexes = false, bool includeAddedIndexes = false, bool includeLegacyIndexes = false, bool mustContainLayoutFile = true, bool includeArchives = false,
            bool includeRollups = true, bool showOldFormatBackups = false, bool showFailedBackups = false, bool showTransferPending = true, bool showFinalizePending = true)
        {
            includeLegacyIndexes |= showOldFormatBackups;
            mustContainLayoutFile &= !showFailedBackups;

            var list = new List<BackupInfo>();

            if (!Directory.Exists(backupsDir))
                return list;

            var directories = FileSystem.GetEntries(backupsDir, ReturnDirectories.Include, SearchOption.TopDirectoryOnly);

            foreach (var directory in directories)
            {
                try
                {
                    BackupInfo info;
                    if (directory.IsDirectory)
                    {
                        // Folder entries go through the FileInformation constructor, whose invalid
                        // names throw ArgumentException. That exception is caught below, as is
                        // FormatException.
                        info = new BackupInfo(directory);

                        if (!includeArchives && info.IsArchive)
                        {
                            continue;
                        }

                        if (mustContainLayoutFile && !info.LayoutExists)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Only the name is parsed; FullPath is then set from the entry because the
                        // name alone has no directory.
                        info = new BackupInfo(directory.Name) { FullPath = directory.FullPath };

                        if (!includeArchives && info.IsArchive)
                        {
                            continue;
                        }

                        //Skip invalid file extensions
                        var altExtension = Path.GetExtension(info.Extension);

                        // For .ToAdd and .Added files, the extension is taken from the name with
                        // its last suffix removed, so x.index.ToAdd is checked as .index.
                        if (Comparison.SameText(altExtension, ".ToAdd"))
                        {
                            if (!includePendingIndexes) { continue; }
                            altExtension = Path.GetExtension(Path.ChangeExtension(directory.Name, null));
                        }
                        if (Comparison.SameText(altExtension, ".Added"))
                        {
                            if (!includeAddedIndexes) { continue; }
                            altExtension = Path.GetExtension(Path.ChangeExtension(directory.Name, null));
                        }
                        // Only .index files are kept, plus .dat files when legacy indexes are
                        // included.
                        if (!Comparison.SameText(altExtension, ".index")) { if (!includeLegacyIndexes || !Comparison.SameText(altExtension, ".dat")) { continue; } }
                    }

                    if (!includeRollups && info.IsRollup)
                        continue;

                    if (info.IsGen3 && ((!showTransferPending && info.IsTransferPending) || (!showFinalizePending && info.IsFinalizePending)))
                        continue;

                    if (backupSet != null)
                    {
                        // Rollups are kept in every set filter, because they apply across sets.
                        if (info.BackupSet != backupSet && !info.IsRollup)
                            continue;
                    }

                    list.Add(info);
                }
                catch (FormatException)
                { }
                catch (ArgumentException)
                { }
            }

            if (list.Count > 1)
            { list.Sort(list[0]); }

            return list;
        }

        /// <summary>
        /// Determines if legacy indexes and Gen3 backups exist in the backup location.
        /// </summary>
        /// <param name="backupsDir"></param>
        /// <returns></returns>
        public static (bool HasGen2, bool HasGen3) CheckGenerationOfIndexes(string backupsDir)
        {
            if (!Directory.Exists(backupsDir))
                return (false, false);

            var hasGen2 = false;
            var hasGen3 = false;
            var directories = FileSystem.GetEntries(backupsDir, ReturnDirectories.Include, SearchOption.TopDirectoryOnly);

            foreach (var directory in directories)
            {
                try
                {
                    if (directory.IsDirectory)
                    {
                        // Once a generation has been found, further entries of that kind are not
                        // parsed again.
                        if (hasGen3) { continue; }
                        new BackupInfo(directory);

                        hasGen3 = true;
                    }
                    else
                    {
                        if (hasGen2) { continue; }
                        new BackupInfo(directory.Name);

                        hasGen2 = true;
                    }

                    // The scan returns early once both generations have been seen.
                    if (hasGen2 && hasGen3) { return (true, true); }
                }
                catch (FormatException)
                { }
                catch (ArgumentException)
                { }
            }

            return (hasGen2, hasGen3);
        }

        /// <summary>
        /// Provides the backup with the specified date.  Returns null if a backup with the specified
        /// date does not exist.
        /// </summary>
        /// <returns>The backup.</returns>
        /// <param name="date">The date under which the backup was created.</param>
        public static BackupInfo FindBackup(string backupsDir, DateTime date, bool includePendingIndexes = false, bool includeAddedIndexes = false, bool includeLegacyIndexes = false, bool includeArchives = false)
        {
            var backups = GetBackups(backupsDir, mustContainLayoutFile: true, includeArchives: includeArchives, includePendingIndexes: includePendingIndexes, includeAddedIndexes: includeAddedIndexes, includeLegacyIndexes: includeLegacyIndexes);
            // Matching needs an exact DateTime equality, ticks included.
            return backups.Find(info => info.Date.Equals(date));
        }

        public static List<ArchiveInfo> GetArchives(string backupsDir)
        {
            var backups = GetBackups(backupsDir, mustContainLayoutFile: true, includeArchives: true);
            // GetBackups with includeArchives keeps both kinds, so the non-archives are removed
            // here.
            backups.RemoveAll(backup => !backup.IsArchive);
            return backups.Select(ArchiveInfo.CreateFromBackupInfo).ToList();
        }

        #endregion


        /// <summary>
        /// <see cref="object"/>
        /// </summary>
        public override string ToString()
        {
            if (IsArchive)
            {
                return "archived on " + Date;
            }
            if (!IsRollup)
            {
                return Properties.Resources.backed_up_on_ + Date;
            }
            else
            {
                return Properties.Resources.rolled_up_to_ + Date;
            }
        }

        public int CompareTo(IBackupInfo other)
        {
            return base.CompareTo((BackupInfo)other);
        }

        protected override int CustomComparison(BackupInfo x, BackupInfo y)
        {
            var comparison = x.BackupSet.CompareTo(y.BackupSet);
            if (comparison != 0) { return comparison; }

            // Used after the base comparison, so the order ties within a date are broken first by
            // set GUID and then by extension.
            comparison = string.Compare(x.Extension, y.Extension, StringComparison.Ordinal);
            return comparison;
        }
    }
}
