using System.IO;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen3
{
    /// <summary>
    /// Receives the data files of a mirrored Generation 3 account. The Gen3 sender writes the same
    /// stream as the Gen1 one (plain header, then XOR-coded metadata and content per file); only
    /// the data file format that a received entry is checked against differs.
    /// </summary>
    public class MirrorReceiveData : Gen1.MirrorReceiveData
    {
        public MirrorReceiveData(Stream stream) : base(stream)
        {
        }

        protected override void SyncWithFileOnDisk(DataIndex dataIndex, InstanceEntry entry, string globalLocation) =>
            dataIndex.SyncEntryAndFileGen3(entry, CancellationTokenSource.Token, globalLocation);
    }
}
