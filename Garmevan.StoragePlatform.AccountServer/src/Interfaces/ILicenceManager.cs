using System;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's licence: its check-in with the licence server and what it allows.</summary>
    public interface ILicenceManager
    {
        /// <summary>Reports the configuration to the licence server and takes over the licence it answers.</summary>
        void CheckIn();

        /// <summary>The licence as the last check-in gave it.</summary>
        LicenceInfo GetLicenceInfo();

        /// <summary>The configuration and usage that a check-in reports.</summary>
        ASConfig GetASConfig();

        /// <summary>Asks the licence server where the recovery data of this activation is kept.</summary>
        Uri[] GetBackupLocation();
    }
}
