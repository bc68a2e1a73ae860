using System.IO;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    /// <summary>
    /// Windows metadata of a folder. The byte arrays may be null.
    /// </summary>
    public class WindowsDirectoryProperties
    {
        public byte[] SecurityDescriptor { get; set; }

        public byte[] ReparsePointData { get; set; } // tells us folder is a reparse point

        public FileAttributes Attributes { get; set; }
    }
}
