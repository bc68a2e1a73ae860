/*
 * Merged status that also keeps the As and Ss versions separately, filled by
 * UpgradeManager.DetermineUpgrades.
 */
using System;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
	internal class UpgradeStatus : ComponentUpgradeStatus
	{
		public Version HighestVersionInstalledAs { get; set; }
		public Version HighestVersionInstalledSs { get; set; }
		public Version VersionToBeInstalledAs { get; set; }
		public Version VersionToBeInstalledSs { get; set; }
	}
}
