using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Updates the settings of the backup accounts.</summary>
    public class AccountSettingsUpdateHelper : IAccountSettingsUpdateHelper
    {
    }
}
