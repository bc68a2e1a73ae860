using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Backs up the storage server's own files (settings, certificate) and stores those a home server sends to this mirror.</summary>
    public class SSServerBackupHelper : SPServerBackupHelper
    {
        public SSServerBackupHelper(IExitSignalTimer signalTimerExit) : base(signalTimerExit)
        {
        }
    }
}
