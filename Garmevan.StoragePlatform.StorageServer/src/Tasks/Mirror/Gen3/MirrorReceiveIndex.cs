using System.IO;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen3
{
    /// <summary>
    /// Receives a mirrored Generation 3 account's layout and index files. The Gen3 sender writes
    /// the same stream as the Gen1 one, with names relative to the backup folder (one folder per
    /// backup); the files land there and index files are staged as ".index.ToAdd" for the queued
    /// ImportIndexFiles task, which reads them through their layout.
    /// </summary>
    public class MirrorReceiveIndex : Gen1.MirrorReceiveIndex
    {
        public MirrorReceiveIndex(Stream stream) : base(stream)
        {
        }
    }
}
