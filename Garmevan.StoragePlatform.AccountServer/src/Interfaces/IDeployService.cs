using System.Collections.Generic;

using Garmevan.ClientDeployment;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The client deployment API (deploy): installers and the accounts they are made for.</summary>
    public interface IDeployService
    {
        /// <summary>The path of the installer of the format, edition and platform, or null.</summary>
        string GetInstaller(string format, string edition, string platform, string brandId = null);

        /// <summary>The path of the installer the template describes, or null.</summary>
        string GetInstaller(dtoDeploymentTemplate template);

        /// <summary>Creates the account of the settings for the edition.</summary>
        void CreateAccount(ClientType edition, Dictionary<string, string> settings);

        /// <summary>
        /// Builds a custom installer of the edition and platform with the settings (query parameters and the
        /// optional deployment settings); returns the name of the file below /deploy/.
        /// </summary>
        string BuildMsi(CallContext callContext, string edition, string platform, Dictionary<string, string> settings, Deployment deploymentSettings = null);
    }
}
