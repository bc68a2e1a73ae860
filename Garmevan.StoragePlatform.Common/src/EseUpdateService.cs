using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Update selection for the Java (ESE) backup clients; other clients are served by the older
    /// update engine.
    /// </summary>
    public class EseUpdateService : IEseUpdateService
    {
        private readonly IUpdateManagerGen3 updateManager;

        public EseUpdateService(IUpdateManagerGen3 updateManager)
        {
            this.updateManager = updateManager;
        }

        public bool SupportsUpdateRequest(IClientRequest clientRequest)
        {
            return clientRequest.Type == ClientType.Java;
        }

        public UpdateResult GetClientUpdates(IClientRequest clientRequest)
        {
            return updateManager.GetClientUpdates(clientRequest, null, null, Globals.BaseSettings.AllowOnlyJreBrandUpdates);
        }
    }
}
