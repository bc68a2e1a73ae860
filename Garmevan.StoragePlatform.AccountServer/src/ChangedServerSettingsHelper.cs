using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The server settings changed since the servers were last told.</summary>
    public class ChangedServerSettingsHelper : IChangedServerSettingsHelper
    {
    }
}
