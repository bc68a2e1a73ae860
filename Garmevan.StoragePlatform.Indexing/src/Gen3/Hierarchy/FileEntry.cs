/*
 * Describes one file or directory item in a backup listing: its name, times, size and Windows or
 * Unix metadata, plus either a content thumbprint or bytes stored inline. The constructors set
 * Windows attributes first, Normal for files or Directory when a listing is given, and IsDirectory
 * reads that flag back.
 */
using System;
using System.IO;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Thumbprint = Renvinex.StoragePlatform.Indexing.Thumbprint;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class FileEntry
    {
        private string tempFileName;
        
        public static FileEntry CreateEmbeddedFile(string name, byte[] embeddedData)
        {
            if (embeddedData == null) {
                throw new ArgumentNullException(nameof(embeddedData));
            }

            return new FileEntry(name, embeddedData);
        }

        public FileEntry(string name, DirectoryListing directoryListing = null)
        {
            Name = name;

            if (directoryListing == null)
            {
                WindowsProperties = new WindowsFileProperties { Attributes = FileAttributes.Normal };
                UnixProperties = null;
            }
            else
            {
                WindowsProperties = new WindowsFileProperties { Attributes = FileAttributes.Directory };
                UnixProperties = null;
                DirectoryListing = directoryListing;
            }
        }

        public FileEntry(string name, Thumbprint thumbprint) : this(name, (DirectoryListing) null)
        {
            Thumbprint = thumbprint;
            // A non-empty thumbprint supplies the size, while an empty one gives size 0 and an
            // embedded array that is empty but not null.
            if (!thumbprint.IsEmpty)
            {
                Size = thumbprint.Size;
                EmbeddedData = null;
            }
            else
            {
                Size = 0;
                EmbeddedData = new byte[0];
            }
        }

        /// <summary>
        /// Size is left at 0 for embedded files; CreateEmbeddedFile is the public way in, and it
        /// rejects null data.
        /// </summary>
        private FileEntry(string name, byte[] embeddedData) : this(name, (DirectoryListing) null)
        {
            Thumbprint = Thumbprint.Empty;
            EmbeddedData = embeddedData;
        }

        public Thumbprint Thumbprint { get; }

        public byte[] EmbeddedData { get; }

        public DateTime LastModified { get; set; }

        public DateTime Created { get; set; }

        public DateTime LastAccessed { get; set; }

        public DateTime LastChanged { get; set; }

        public string Name { get; set; }

        public string Id { get; set; }

        public int? DataId { get; set; }

        public long Size { get; set; }

        public WindowsFileProperties WindowsProperties { get; set; }

        public UnixFileProperties UnixProperties { get; set; }

        /// <summary>
        /// Generated once from a new GUID's bytes on first read, then kept for the life of the
        /// entry.
        /// </summary>
        public string TempFileName => tempFileName ?? (tempFileName = Guid.NewGuid().ToByteArray().ToHex());

        public DirectoryListing DirectoryListing { get; }

        /// <summary>
        /// Uses the given name and creation time instead of this entry's own Name and Created.
        /// </summary>
        public FileInformation GetFileInformation(string name, DateTime created)
        {
            return new FileInformation
            {
                Name = name,
                Attributes = WindowsProperties.Attributes,
                LastWriteTimeUtc = LastModified,
                CreationTimeUtc = created,
                Size = Size
            };
        }

        /// <summary>
        /// True only when WindowsProperties carries the Directory attribute.
        /// </summary>
        public bool IsDirectory => (WindowsProperties.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
    }
}
