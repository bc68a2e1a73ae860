using System;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup
{
    /// <summary>
    /// Stand-in for the server side of the legacy binary client protocol's backup (Generation 1
    /// and 2 accounts). The wire format of that upload is not part of this repository, so after
    /// the login that the base class answers, the request is refused with the code the base class
    /// gives a client whose request this server cannot serve (8), and nothing is stored.
    /// </summary>
    public class Backup : BaseClientRequest
    {
        public Backup(IClientProxy client, IClientRequest request) : base(client, request)
        {
        }

        public override void Execute()
        {
            Client.IOStream.WriteByte(8);
            throw new NotSupportedException("The legacy binary backup protocol is not served by this build");
        }
    }
}
