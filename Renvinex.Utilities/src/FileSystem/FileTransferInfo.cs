/*
 * Packs a file's transfer flag, size, last write time, optional pre-patch hash and UTF-8 relative
 * path into one byte array, and reads those fields back out of it. The constructor that takes a
 * path builds the array once. The constructor that takes bytes wraps an array as it was received.
 * Each property then parses its own field from Value at a fixed offset, and the flag byte decides
 * whether a hash block sits between the header and the path.
 */
using System;
using System.Linq;
using System.Text;

using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.FileSystem
{
    /// <summary>
    /// Stores and handles the file path and metadata for files transferred by
    /// Backup Units and Data warehouses during Backups and Restores as a
    /// byte[] in the following format:
    /// 
    /// {Value[0]}  {Value[1-8]}  {Value[9-16]}        {Value[17], Value[18-..] only when Value[0] = 2}   {remaining bytes}
    /// &lt;flags&gt; &lt;size-in-bytes&gt; &lt;last-write-time-UTC&gt; [&lt;prepatch-hash-length&gt; &lt;prepatch-hash&gt;] &lt;UTF8-encoded-file-path&gt;
    /// </summary>
    public struct FileTransferInfo
    {
        #region Public Constructors and Destructors

        public const int MOVE_PROTOCOL_VERSION = 2;

        public FileTransferInfo(string relativePath, bool dataFile, DateTime lastWriteTimeUtc, long size, byte[] prePatchHash = null)
            : this()
        {
            // A data file whose path contains a dot is stored as a plain entry and its hash is
            // dropped, so such paths never get flag 1 or 2.
            if (dataFile && relativePath.Contains('.'))
            {
                dataFile = false;
                prePatchHash = null;
            }

            int prePatchHashLength = prePatchHash != null ? prePatchHash.Length : 0;
            // The hash length has to fit in the single length byte at offset 17.
            if (prePatchHashLength > byte.MaxValue)
            {
                throw new ArgumentException("PrePatchHash should not have a length greater than 255, but is {0} for {1}".FormatWith(prePatchHashLength, relativePath));
            }

            bool hasPrePatchHash = prePatchHashLength > 0;

            byte[] relativePathBytes = relativePath.ToUtf8();
            // The fixed header is 17 bytes: one flag byte, eight bytes of size and eight of time.
            // A hash adds one length byte plus the hash itself. For a 16-byte hash and a 3-byte
            // path this gives 17 + 1 + 16 = 34, so the path sits at 34..36 and the array is 37
            // bytes long.
            int headerLength = FileTransferInfo.HASH_LENGTH;

            if (hasPrePatchHash)
            {
                headerLength += 1 + prePatchHashLength;
            }

            byte[] bytes = new byte[headerLength + relativePathBytes.Length];

            // Flag 0 marks a plain entry, 1 a data file and 2 a data file with a hash. Flag 3,
            // which is read as a heartbeat, is never written here.
            bytes[0] = dataFile ? hasPrePatchHash ? (byte)2 : (byte)1 : (byte)0;

            ByteOrderConverter.ToBytes(size, bytes, 1);
            // ToBinary stores the DateTimeKind along with the ticks, so FromBinary in
            // LastWriteTimeUtc restores both.
            ByteOrderConverter.ToBytes(lastWriteTimeUtc.ToBinary(), bytes, FileTransferInfo.LAST_WRITE_TIME);

            if (hasPrePatchHash)
            {
                bytes[FileTransferInfo.HASH_LENGTH] = (byte)prePatchHashLength;
                if (prePatchHashLength > 0)
                {
                    Buffer.BlockCopy(prePatchHash, 0, bytes, FileTransferInfo.PREPATCH_HASH, prePatchHash.Length);
                }
            }

            Buffer.BlockCopy(relativePathBytes, 0, bytes, headerLength, relativePathBytes.Length);

            this.Value = bytes;
        }

        /// <summary>
        /// The array is taken as given without checks, and the properties assume it holds at least
        /// the 17-byte header.
        /// </summary>
        public FileTransferInfo(byte[] value)
            : this()
        {
            this.Value = value;
        }

        #endregion

        #region Public Properties

        public byte[] Value { get; private set; }

        public string GetRelativePath()
        {
            // Heartbeats return a fixed name instead of decoding the bytes after the header.
            if (this.IsHeartbeat)
            {
                return "Heartbeat";
            }

            int headerLength = FileTransferInfo.HASH_LENGTH;

            // Only flag 2 moves the path start past the length byte and the hash, matching the
            // layout the constructor writes.
            if (this.IsPatch)
            {
                headerLength += 1 + this.PrePatchHashLength;
            }

            return Encoding.UTF8.GetString(this.Value, headerLength, this.Value.Length - headerLength);
        }

        public bool DataFile
        {
            // Any nonzero flag counts as a data file, including 3 for a heartbeat.
            get { return this.Value[0] != 0; }
        }

        public bool IsPatch
        {
            get { return this.Value[0] == 2; }
        }

        public bool IsHeartbeat
        {
            get { return this.Value[0] == 3; }
        }

        public long Size
        {
            get { return ByteOrderConverter.ToInt64(this.Value, 1); }
        }

        public DateTime LastWriteTimeUtc
        {
            get { return DateTime.FromBinary(ByteOrderConverter.ToInt64(this.Value, FileTransferInfo.LAST_WRITE_TIME)); }
        }

        public byte PrePatchHashLength
        {
            get
            {
                // Without flag 2, byte 17 is the first byte of the path, so it must not be read as
                // a length.
                if (!this.IsPatch)
                {
                    return 0;
                }

                return this.Value[FileTransferInfo.HASH_LENGTH];
            }
        }

        public byte[] PrePatchHash
        {
            get
            {
                byte prePatchHashLength = this.PrePatchHashLength;
                if (prePatchHashLength == 0)
                {
                    return null;
                }

                // Takes PrePatchHashLength bytes starting at offset 18, directly after the length
                // byte.
                return this.Value.Range(FileTransferInfo.PREPATCH_HASH, prePatchHashLength);
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// The offset of the hash-length byte is also the size of the fixed header, which is why
        /// both uses share this constant.
        /// </summary>
        private const byte HASH_LENGTH = 17;

        private const byte LAST_WRITE_TIME = 9;

        private const byte PREPATCH_HASH = 18;

        #endregion
    }
}
