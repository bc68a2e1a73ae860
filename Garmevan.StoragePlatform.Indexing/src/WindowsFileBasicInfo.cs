/*
 * Read-only holder for a file's creation, last-access and last-modified times and its
 * FileAttributes. All four values are set once in the constructor and cannot change afterwards.
 */
using System;
using System.IO;

namespace Garmevan.StoragePlatform.Indexing
{
    public class WindowsFileBasicInfo
    {
        public WindowsFileBasicInfo(DateTime created, DateTime lastAccessed, DateTime lastModified, FileAttributes attributes)
        {
            Created = created;
            LastAccessed = lastAccessed;
            LastModified = lastModified;
            Attributes = attributes;
        }

        public DateTime Created { get; }
        public DateTime LastAccessed { get; }
        public DateTime LastModified { get; }
        public FileAttributes Attributes { get; }
    }
}
