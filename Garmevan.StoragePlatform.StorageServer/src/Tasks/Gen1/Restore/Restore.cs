using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore
{
    /// <summary>
    /// The restore a legacy client starts itself (command Restore). The client sends the same
    /// request (backup date, folders, included and excluded files, resume point) as for a pushed
    /// restore, and the server answers with the same stream: totals, then the index with each
    /// file's data, so this is <see cref="RestorePusher"/> started by the client.
    /// </summary>
    public class Restore : RestorePusher
    {
        public Restore(IClientProxy client, IClientRequest request) : base(client, request)
        {
        }
    }
}
