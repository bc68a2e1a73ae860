/*
 * Works out what the installer will upgrade by reading each MSI package and asking Windows
 * Installer about that product and any related products that share its upgrade code. The private
 * static DetermineUpgrades builds a ComponentUpgradeStatus for one MSI. The internal overload runs
 * it for the account and storage service MSIs and merges the two results into one UpgradeStatus.
 * The merged result is cached in a static field, so only the first successful call does the work,
 * and later calls from any instance return the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using NLog;
using Pahvant.MSI;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
	/// <summary>
	/// Determines upgrade information
	/// </summary>
	internal class UpgradeManager
	{
		/// <summary>
		/// Shared by all instances. It stays null after a failed call, so the next call tries
		/// again.
		/// </summary>
		private static UpgradeStatus upgradeStatus;
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Determines what upgrades will take place during the install (MSI based)
		/// </summary>
		internal UpgradeStatus DetermineUpgrades(Action<string> statusUpdate)
		{
			if (upgradeStatus == null)
			{
				try
				{
					var paths = Global.GetPaths();
					var statusAs = DetermineUpgrades(statusUpdate, paths.AccountServiceMsiPath, Global.AsExecutableName);
					var statusSs = DetermineUpgrades(statusUpdate, paths.StorageServiceMsiPath, Global.SsExecutableName);

					// handle case where installed as was bad (modern/classic upgrade skipped version)
					if (statusSs.HighestVersionInstalled == new Version()
						&& statusAs.HighestVersionInstalled > new Version()
						&& statusAs.HighestVersionInstalled < Global.SplitInstallerVersion)
					{
						// An earlier AS install can stand in for SS. This happens when SS shows no
						// installed version (new Version() is 0.0) and AS shows one above 0.0 but
						// below Global.SplitInstallerVersion.
						statusSs = statusAs;
					}

					// Versions merge to the larger of the two. InstallSameAgain and
					// UpgradeFromRelated are set if either component has them, SameVersionFound
					// and NewerVersionFound only if both do, and the install location comes from
					// AS alone.
					upgradeStatus = new UpgradeStatus
					{
						VersionToBeInstalled = statusAs.VersionToBeInstalled > statusSs.VersionToBeInstalled
							? statusAs.VersionToBeInstalled
							: statusSs.VersionToBeInstalled,
						VersionToBeInstalledAs = statusAs.VersionToBeInstalled,
						VersionToBeInstalledSs = statusSs.VersionToBeInstalled,
						HighestVersionInstalledAs = statusAs.HighestVersionInstalled,
						HighestVersionInstalledSs = statusSs.HighestVersionInstalled,
						HighestVersionInstalled = statusAs.HighestVersionInstalled > statusSs.HighestVersionInstalled
							? statusAs.HighestVersionInstalled
							: statusSs.HighestVersionInstalled,
						InstallSameAgain = statusAs.InstallSameAgain || statusSs.InstallSameAgain,
						UpgradeFromRelated = statusAs.UpgradeFromRelated || statusSs.UpgradeFromRelated,
						SameVersionFound = statusAs.SameVersionFound && statusSs.SameVersionFound,
						NewerVersionFound = statusAs.NewerVersionFound && statusSs.NewerVersionFound,
						InstallLocation = statusAs.InstallLocation,
					};
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Error while determining upgrades");
					throw;
				}
			}

			return upgradeStatus;
		}

		/// <summary>
		/// Determines what upgrades will take place during the install
		/// </summary>
		private static ComponentUpgradeStatus DetermineUpgrades(Action<string> statusUpdate,
			string msiPath, string executableName)
		{
			logger.Info("Determining upgrades for MSI {0}, executable {1}", msiPath, executableName);

			var versionToBeInstalled = new Version();
			// If the MSI cannot be read, the result keeps zero versions and false flags, so a
			// failed lookup looks like nothing is installed.
			var status = new ComponentUpgradeStatus();
			status.HighestVersionInstalled = new Version();

			try
			{
				statusUpdate("Determining version to be installed...");
				using (var msi = new Database(msiPath, Database.OpenMode.ReadOnly))
				{
					string productCode;
					using (var view = msi.OpenView("SELECT Value FROM Property WHERE Property = 'ProductCode'"))
					{
						view.Execute();
						var record = view.Fetch();
						productCode = record.GetString(1);
					}
					var product = new Product(productCode);

					var versionString = GetProductVersion(msi);
					logger.Info("MSI version found: {0}", versionString);
					versionToBeInstalled = new Version(versionString);

					// InstallState.Default means this exact product code is already installed. The
					// run is then a reinstall, and related products are not searched.
					if (product.InstallState == InstallState.Default)
					{
						status.InstallSameAgain = true;
						logger.Info("MSI install same again");
					}
					else
					{
						string upgradeCode;
						using (var view = msi.OpenView("SELECT Value FROM Property WHERE Property = 'UpgradeCode'"))
						{
							view.Execute();
							var record = view.Fetch();
							upgradeCode = record.GetString(1);
						}
						logger.Info("Upgrade code found: {0}", upgradeCode);
						var end = false;
						var index = 0u;
						var relatedProductVersions = new List<Version>();

						// Indices are queried from 0 upward until EnumRelatedProducts throws,
						// which is taken as the end of the list. A related product whose version
						// cannot be read is skipped but does not stop the loop.
						while (!end)
						{
							string relatedProductCode = null;

							try
							{
								relatedProductCode = Installer.EnumRelatedProducts(upgradeCode, index++);
								logger.Info("Related product code found: {0}", relatedProductCode);
							}
							catch (Exception)
							{
								end = true;
							}

							if (!end)
							{
								try
								{
									var relatedProduct = new Product(relatedProductCode);
									var relatedVersion = new Version(relatedProduct.GetInfo("VersionString"));
									relatedProductVersions.Add(relatedVersion);
								}
								catch (Exception ex)
								{
									// if product is only partially installed, might not GetInfo() successfully
									logger.Warn(ex, "Unable to get version of product with code {0}", relatedProductCode);
								}
							}
						}

						if (relatedProductVersions.Count > 0)
						{
							status.UpgradeFromRelated = true;
							// After the ascending sort, the last entry is the highest version.
							relatedProductVersions.Sort((Version v1, Version v2) => v1.CompareTo(v2));
							status.HighestVersionInstalled = relatedProductVersions.Last();
							logger.Info("Upgrade from related. Highest version installed: {0}",
								status.HighestVersionInstalled);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Error when checking for MSI products");
			}

			statusUpdate("Searching for related installations...");

			// The previous location is only looked up when something is already installed;
			// otherwise it is null.
			if (status.UpgradeFromRelated || status.InstallSameAgain)
			{
				status.InstallLocation = GetPreviousInstallLocation(executableName);
			}
			else
			{
				status.InstallLocation = null;
			}

			if (status.UpgradeFromRelated)
			{
				// For example, installed 2.1 against 2.0 to be installed gives NewerVersionFound,
				// and equal versions give SameVersionFound. Version treats undefined parts as
				// lower, so 2.1 counts as older than 2.1.0.
				var comparison = status.HighestVersionInstalled.CompareTo(versionToBeInstalled);
				if (comparison == 0)
				{
					status.SameVersionFound = true;
				}

				if (comparison > 0)
				{
					status.NewerVersionFound = true;
				}
			}

			status.VersionToBeInstalled = versionToBeInstalled;

			return status;
		}

		private static string GetProductVersion(Database msi)
		{
			using (var view = msi.OpenView("SELECT Value FROM Property WHERE Property = 'ProductVersion'"))
			{
				view.Execute();
				var record = view.Fetch();
				return record.GetString(1);
			}
		}

		private static string GetPreviousInstallLocation(string executableName)
		{
			// Returns ServicePath when the locator finds the executable, otherwise null.
			// Application.DoEvents is passed to the locator as its callback.
			var serviceLocator = new ServiceLocator(executableName, System.Windows.Forms.Application.DoEvents);
			serviceLocator.Locate();

			if (serviceLocator.Found)
			{
				return serviceLocator.ServicePath;
			}

			return null;
		}
	}
}
