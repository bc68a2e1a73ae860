/*
 * Holds Windows metadata for a file. The loader copies the byte fields and HardLinkId together
 * from one index entry and drops the Unix counterpart when any of them is present.
 */
using System.IO;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class WindowsFileProperties
    {
        public FileAttributes Attributes { get; set; }

        public byte[] SecurityDescriptor { get; set; }

        public byte[] ReparsePointData { get; set; } // tells us file is a symlink

        public byte[] ExtendedAttributeData { get; set; }

        public byte[] ObjectIdData { get; set; }

        public long? HardLinkId { get; set; }
    }
}
