using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Reaches the identity server that issues the search portal's tokens.</summary>
    public interface IIdentityServerHelper
    {
        /// <summary>The token endpoint the settings name; null when the settings name no identity server.</summary>
        IIdentityServerServiceApi CreateIdentityServerEndpoint(ASSettings settings);
    }
}
