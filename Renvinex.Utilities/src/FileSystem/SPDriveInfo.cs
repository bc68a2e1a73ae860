/*
 * Takes a snapshot of a DriveInfo's name, format, root path, free space and total size as
 * read-only values, all read once at construction.
 */
using System.IO;

namespace Renvinex.Utilities.FileSystem
{
    public class SPDriveInfo
    {
        public SPDriveInfo(DriveInfo info)
        {
            Name = info.Name;
            AvailableFreeSpace = info.AvailableFreeSpace;
            DriveFormat = info.DriveFormat;
            RootDirectory = info.RootDirectory.FullName;
            TotalSize = info.TotalSize;
        }

        public string Name { get; }
        public long AvailableFreeSpace { get; }
        public string DriveFormat { get; }
        public string RootDirectory { get; }
        public long TotalSize { get; }

    }
}
