using System;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
	/// <summary>
	/// Contains information about whether an installer will upgrade a particular component, and how
	/// </summary>
	internal class ComponentUpgradeStatus
	{
		/// <summary>
		/// The component is already installed and the installer is to install it again
		/// </summary>
		public bool InstallSameAgain { get; set; }

		/// <summary>
		/// The component will be upgraded from some other installation
		/// </summary>
		public bool UpgradeFromRelated { get; set; }

		/// <summary>
		/// The highest version already installed
		/// </summary>
		public Version HighestVersionInstalled { get; set; }

		/// <summary>
		/// The same component was found with the same version to be installed
		/// </summary>
		public bool SameVersionFound { get; set; }

		/// <summary>
		/// The same component was found with a higher version number than that to be installed
		/// </summary>
		public bool NewerVersionFound { get; set; }

		/// <summary>
		/// The location where the component is installed if already installed.
		/// </summary>
		public string InstallLocation { get; set; }

		/// <summary>
		/// The version of the component to be installed
		/// </summary>
		public Version VersionToBeInstalled { get; set; }
	}
}
