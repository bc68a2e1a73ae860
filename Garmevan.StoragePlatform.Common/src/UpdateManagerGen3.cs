using System;
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The update selection of Gen3 backup clients, as a service (<see cref="UpdateManager"/>).
    /// </summary>
    public class UpdateManagerGen3 : IUpdateManagerGen3
    {
        public UpdateResult GetClientUpdates(IClientRequest clientRequest, int? maxProtocolVersion = null, Version maxVersion = null, bool allowOnlyJreBrandUpdates = true)
        {
            return UpdateManager.GetClientUpdates(clientRequest, maxProtocolVersion, maxVersion, allowOnlyJreBrandUpdates);
        }
    }
}
