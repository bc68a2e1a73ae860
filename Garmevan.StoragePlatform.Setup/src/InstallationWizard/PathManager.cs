using System.IO;
using System.Reflection;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
	/// <summary>
	/// Handles locations used by the installer
	/// </summary>
	public class PathManager : IPathManager
	{
		private const string StorageServerSubfolderName = "StorageServer";

		/// <summary>
		/// constructor
		/// </summary>
		public PathManager(string installFolder)
		{
			InstallFolder = installFolder;
		}

		/// <summary>
		/// The path where the StorageServer (StorageExplorer) is installed
		/// </summary>
		public string StorageServerInstallFolder
		{
			// For example, an install folder of C:\SP gives C:\SP\StorageServer.
			get { return InstallFolder.CombinePath(StorageServerSubfolderName); }
		}

		/// <summary>
		/// THe path where the AccountServer is installed
		/// </summary>
		public string InstallFolder { get; }

		/// <summary>
		/// Whether the StorageServer directory exists
		/// </summary>
		public bool StorageServerInstallFolderExists
		{
			get { return FileSystem.DirectoryExists(StorageServerInstallFolder); }
		}

		/// <summary>
		/// The path of the account service MSI
		/// </summary>
		public string AccountServiceMsiPath
		{
			get
			{
				// The MSIs are found next to the running setup executable, not under
				// InstallFolder. For example, D:\Setup gives
				// D:\Setup\AccountServer\StoragePlatform64-AS.msi.
				return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "AccountServer",
					"StoragePlatform64-AS.msi");
			}
		}

		/// <summary>
		/// The path of the storage service MSI
		/// </summary>
		public string StorageServiceMsiPath
		{
			get
			{
				return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "StorageServer",
					"StoragePlatform64-SS.msi");
			}
		}
	}
}
