/*
 * Holds one stored file's metadata: whether it is legacy or small, its volume id, local CRC and
 * size, and an optional pre-patch hash. IsPatch is not stored; it is true exactly when
 * PrePatchHashForFileName is non-null. ToString builds a one-line description from these values
 * and reports the volume id as the small-file offset.
 */
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    public sealed class FileInstance
    {

        public byte[] PrePatchHashForFileName { get; set; }

        public bool IsLegacyFile { get; set; }

        public bool IsSmallFile { get; set; }

        public long VolumeId { get; set; }

        public uint LocalCrc { get; set; }

        public long LocalSize { get; set; }

        public bool IsPatch
        {
            get => (PrePatchHashForFileName != null);
            // Setting true has no effect because there is no hash to supply; setting false nulls
            // the hash, which makes the getter return false.
            set
            {
                if (!value)
                {
                    //clear pre-patch hash
                    PrePatchHashForFileName = null;
                }
            }
        }

        public override string ToString()
        {
            //show if new or legacy file
            string s = string.Format("{0} file with local size {1}, crc {2}",
                IsLegacyFile ? "Legacy" : "New", LocalSize, LocalCrc);
            //if small then show VolumeId == offset into file
            if (IsSmallFile)
            {
                s += ", small file offset at " + VolumeId.ToString();
            }
            //show pre-patch hash
            if (PrePatchHashForFileName != null)
            {
                // A non-null but empty hash prints "unknown" instead of being passed to
                // GetBucketFileName.
                s += ", pre-patch file " + (PrePatchHashForFileName.Length > 0 ? Renvinex.Utilities.Storage.GetBucketFileName(PrePatchHashForFileName) : "unknown");
            }
            return s;
        }

    }
}
