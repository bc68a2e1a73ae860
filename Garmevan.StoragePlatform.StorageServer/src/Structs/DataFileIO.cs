/*
 * Groups I/O counters in a tree. A DataFileIO holds a stub-opened count and two FileIOGen sets,
 * Gen1 and Gen3, and each FileIOGen holds three FileIO sets, Small, Large and Remote, each
 * counting bytes read and written and patch and full-file opens. Every increment goes through
 * Interlocked.Add, so concurrent threads lose no updates, while getters read the field directly.
 * Callers reach a counter by path, as the stub upload task does with Gen3.Remote.IncBytesWritten.
 */
using System.Threading;

namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    public class DataFileIO
    {
        private long _stubFilesOpened;

        public DataFileIO()
        {
            this.Gen1 = new FileIOGen();
            this.Gen3 = new FileIOGen();
        }

        /// <summary>
        /// Gen1 and Gen3 have setters, so assigning one swaps in a fresh counter set; Small, Large
        /// and Remote are get-only and fixed at construction.
        /// </summary>
        public FileIOGen Gen1 { get; set; }
        public FileIOGen Gen3 { get; set; }
        public long StubFilesOpened
        {
            get { return _stubFilesOpened; }
        }

        public void IncStubFilesOpened(long l)
        {
            Interlocked.Add(ref this._stubFilesOpened, l);
        }
    }

    public class FileIOGen
    {
        public FileIOGen()
        {
            this.Small = new FileIO();
            this.Large = new FileIO();
            this.Remote = new FileIO();
        }

        public FileIO Small { get; }
        public FileIO Large { get; }
        public FileIO Remote { get; }
    }

    public class FileIO
    {
        private long _bytesRead;
        private long _bytesWritten;
        private long _patchesOpened;
        private long _fullFilesOpened;

        public long BytesRead { get { return _bytesRead; } }
        public long BytesWritten { get { return _bytesWritten; } }
        public long PatchesOpened { get { return _patchesOpened; } }
        public long FullFilesOpened { get { return _fullFilesOpened; } }

        public void IncBytesWritten(long l)
        {
            Interlocked.Add(ref _bytesWritten, l);
        }

        public void IncBytesRead(long l)
        {
            Interlocked.Add(ref _bytesRead, l);
        }
        public void IncPatchesOpened(long l)
        {
            Interlocked.Add(ref _patchesOpened, l);
        }
        public void IncFullFilesOpened(long l)
        {
            Interlocked.Add(ref _fullFilesOpened, l);
        }
    }
}
