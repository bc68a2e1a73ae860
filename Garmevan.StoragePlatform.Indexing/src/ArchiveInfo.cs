using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Renvinex.Utilities.FileSystem;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// High-level information about an archive.
    /// </summary>
    public class ArchiveInfo : EntityInfoBase<ArchiveInfo>
    {
        [XmlIgnore]
        public override string DisplayName { get; } = "Archive";

        /// <summary>
        /// Instantiates a new instance of <seealso cref="ArchiveInfo"/>.
        /// </summary>
        /// <param name="date">Archive date.</param>
        /// <param name="mountPoints">List of mount points included in archive.</param>
        /// <param name="fullPath">Full path to the archive.</param>
        public ArchiveInfo(DateTime date, IEnumerable<Guid> mountPoints, string fullPath) :
            base(caching: false)
        {
            Date = date;
            MountPoints = mountPoints;
            FullPath = fullPath;
        }

        /// <summary>
        /// Constructs the archive information based on the path and name
        /// of a backup directory.
        /// </summary>
        /// <param name="fileInfo">Information about an archive directory.</param>
        /// <exception cref="ArgumentException">If the specified entry
        /// is not a Gen3 or later directory.</exception>
        /// <exception cref="ArgumentException">If the name of the
        /// specified directory is not a valid backup date.</exception>
        public ArchiveInfo(FileInformation fileInfo) : base(caching: false)
        {
            // Only directory entries are accepted; a plain file entry is rejected before any date
            // parsing happens.
            if (!fileInfo.IsDirectory) { throw new ArgumentException("Only Gen-3 or later backup directories are supported", nameof(fileInfo)); }

            var strictDate = fileInfo.Name;
            // The folder name itself must be the backup date; a name that does not parse comes
            // back as DateTime.MinValue and is rejected below.
            Date = Conversion.ToDateTime(strictDate);
            if (Date == DateTime.MinValue) { throw new ArgumentException("Invalid backup date format: " + fileInfo.Name, nameof(fileInfo)); }

            FullPath = fileInfo.FullPath;
            // IsArchive is set only by this constructor; the date, mount points and path
            // constructor leaves it at its default.
            IsArchive = true;
        }

        /// <summary>
        /// Path to the .layout file.
        /// </summary>
        [XmlIgnore]
        public string LayoutPath
        {
            get
            {
                // The layout file is named after the backup date, so a folder with date 2016-03-01
                // 10:11:46 looks for 20160301101146.layout inside FullPath.
                var layoutName = Conversion.ToFileName(Date) + ".layout";        //yyyymmddHHmmss.Layout
                return Formatting.CombinePath(FullPath, layoutName);
            }
        }

        /// <summary>
        /// Only the name of the archive folder e.g 20160301101146.
        /// </summary>
        [XmlIgnore]
        public string FileName => Path.GetFileName(FullPath);

        /// <summary>
        /// Convert a backup info to archive info.
        /// </summary>
        /// <param name="backupInfo"></param>
        /// <returns></returns>
        public static ArchiveInfo CreateFromBackupInfo(BackupInfo backupInfo)
        {
            // A null backup maps to a null archive, so Select over a list can pass entries through
            // without a null check.
            if (backupInfo == null)
            {
                return null;
            }
            return new ArchiveInfo(backupInfo.Date, backupInfo.MountPoints, backupInfo.FullPath);
        }
    }
}
