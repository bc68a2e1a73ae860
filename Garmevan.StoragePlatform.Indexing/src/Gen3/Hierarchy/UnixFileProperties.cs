using Garmevan.StoragePlatform.Indexing.Gen3.Encoding;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    /// <summary>
    /// Unix metadata of a file as raw index bytes. Any field may be null.
    /// </summary>
    public class UnixFileProperties
    {
        public byte[] UnixSymLinkData { get; set; } // tells us where SymLink points to

        public byte[] UnixSecurityData { get; set; }

        public byte[] UnixFifoData { get; set; } // tells us we have a fifo file

        public byte[] UnixHardLinkData { get; set; }

        public int? LinuxAttributes { get; set; }

        public byte[] LinuxExtendedAttributes { [Recompress] get; set; }

        public byte[] UnixDeviceData { get; set; }

        public byte[] LinuxSwapFileData { get; set; }
    }
}
