using System;
using System.IO;
using System.Text;

namespace Renvinex.Utilities.Compression.Zip
{
    /// <summary>How the entries of a zip archive are encrypted.</summary>
    public enum EncryptionAlgorithm
    {
        None,
        /// <summary>WinZip AES with a 256-bit key.</summary>
        WinZipAes256
    }

    /// <summary>When the Zip64 extensions (sizes and counts above 32 bits) are written.</summary>
    public enum Zip64Option
    {
        Never,
        /// <summary>Only for the entries and archives that need them.</summary>
        AsNecessary
    }

    /// <summary>
    /// A zip archive written to a file: entries are added from files and folders, optionally
    /// encrypted with a password, and written by <see cref="Save"/>. The zip format is handed on to
    /// the DotNetZip package.
    /// </summary>
    public class ZipFile : IDisposable
    {
        private readonly Ionic.Zip.ZipFile zip;

        static ZipFile()
        {
            ZipEncoding.Register();
        }

        public ZipFile(string path)
        {
            zip = new Ionic.Zip.ZipFile(path) { UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary };
        }

        /// <summary>The password of the entries added after it is set.</summary>
        public string Password
        {
            set => zip.Password = value;
        }

        /// <summary>The encryption of the entries added after it is set (with <see cref="Password"/>).</summary>
        public EncryptionAlgorithm Encryption
        {
            get => zip.Encryption == Ionic.Zip.EncryptionAlgorithm.WinZipAes256 ? EncryptionAlgorithm.WinZipAes256 : EncryptionAlgorithm.None;
            set => zip.Encryption = value == EncryptionAlgorithm.WinZipAes256 ? Ionic.Zip.EncryptionAlgorithm.WinZipAes256 : Ionic.Zip.EncryptionAlgorithm.None;
        }

        /// <summary>Adds the files and folders below a folder, at the root of the archive.</summary>
        public void AddDirectory(string directory)
        {
            zip.AddDirectory(directory);
        }

        /// <summary>Adds a file into the given folder of the archive ("" for the root).</summary>
        public void AddFile(string path, string directoryPathInArchive)
        {
            zip.AddFile(path, directoryPathInArchive);
        }

        /// <summary>Writes the archive to its file.</summary>
        public void Save()
        {
            zip.Save();
        }

        public void Dispose()
        {
            zip.Dispose();
        }
    }

    /// <summary>An entry of a zip archive being written.</summary>
    public class ZipEntry
    {
        private readonly Ionic.Zip.ZipEntry entry;

        internal ZipEntry(Ionic.Zip.ZipEntry entry)
        {
            this.entry = entry;
        }

        /// <summary>The entry's name, with its folders ('/' between them).</summary>
        public string FileName => entry.FileName;

        public bool IsDirectory => entry.IsDirectory;

        public long UncompressedSize => entry.UncompressedSize;

        /// <summary>The entry's times (local or UTC; stored as UTC).</summary>
        public void SetEntryTimes(DateTime created, DateTime accessed, DateTime modified)
        {
            entry.SetEntryTimes(created, accessed, modified);
        }
    }

    /// <summary>
    /// Writes a zip archive to a stream: <see cref="PutNextEntry"/> starts an entry, and what is
    /// written then is its contents. Closing it ends the archive.
    /// </summary>
    public class ZipOutputStream : Stream
    {
        private readonly Ionic.Zip.ZipOutputStream zip;

        static ZipOutputStream()
        {
            ZipEncoding.Register();
        }

        public ZipOutputStream(Stream output, bool leaveOpen)
        {
            zip = new Ionic.Zip.ZipOutputStream(output, leaveOpen);
        }

        public Zlib.CompressionLevel CompressionLevel
        {
            get => (Zlib.CompressionLevel)(int)zip.CompressionLevel;
            set => zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)(int)value;
        }

        public Zip64Option EnableZip64
        {
            get => zip.EnableZip64 == Ionic.Zip.Zip64Option.AsNecessary ? Zip64Option.AsNecessary : Zip64Option.Never;
            set => zip.EnableZip64 = value == Zip64Option.AsNecessary ? Ionic.Zip.Zip64Option.AsNecessary : Ionic.Zip.Zip64Option.Never;
        }

        /// <summary>Starts an entry (a folder where isDirectory is set; its name then ends with '/').</summary>
        public ZipEntry PutNextEntry(string name, bool isDirectory)
        {
            if (isDirectory && !name.EndsWith("/"))
            {
                name += "/";
            }
            return new ZipEntry(zip.PutNextEntry(name));
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => zip.Position;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            zip.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            zip.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                zip.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Data that is not a zip archive, or a damaged one.</summary>
    public class BadReadException : Exception
    {
        public BadReadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Reads a zip archive entry by entry: <see cref="GetNextEntry"/> moves to the next entry, and
    /// what is read then is its contents. Damaged data throws <see cref="BadReadException"/>.
    /// </summary>
    public class ZipInputStream : Stream
    {
        private readonly Ionic.Zip.ZipInputStream zip;

        static ZipInputStream()
        {
            ZipEncoding.Register();
        }

        public ZipInputStream(string path)
        {
            zip = new Ionic.Zip.ZipInputStream(path);
        }

        /// <summary>The next entry; null after the last.</summary>
        public ZipEntry GetNextEntry()
        {
            try
            {
                Ionic.Zip.ZipEntry entry = zip.GetNextEntry();
                return entry == null ? null : new ZipEntry(entry);
            }
            catch (Ionic.Zip.BadReadException ex)
            {
                throw new BadReadException(ex.Message, ex);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return zip.Read(buffer, offset, count);
            }
            catch (Ionic.Zip.BadReadException ex)
            {
                throw new BadReadException(ex.Message, ex);
            }
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                zip.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class ZipEncoding
    {
        /// <summary>The zip format names entries in code page 437, which .NET provides once the code page encodings are registered.</summary>
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
