/*
 * Holds a directory's Unix security bytes and Linux attribute data; the loader sets these and
 * clears the Windows counterpart.
 */
using Garmevan.StoragePlatform.Indexing.Gen3.Encoding;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class UnixDirectoryProperties
    {
        public byte[] UnixSecurityInfo { get; set; }

        public int? LinuxAttributes { get; set; }

        public byte[] LinuxExtendedAttributes { [Recompress] get; set; }
    }
}
