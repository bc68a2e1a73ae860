using System;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// Points the settings folder and the settings of the servers at a new temporary folder, as a
    /// server's globals do at start; each test gets its own.
    /// </summary>
    public abstract class CommonTestContext : IDisposable
    {
        protected CommonTestContext()
        {
            Root = Path.Combine(Path.GetTempPath(), "sp-common-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            SettingsManager.SettingsFolder = Path.Combine(Root, "Settings");
            Directory.CreateDirectory(SettingsManager.SettingsFolder);

            Settings = new CommonSettings { ServerGuid = Guid.NewGuid().ToString(), AdminPass = "Adm1n-Pass" };
            foreach (string folder in new[] { Settings.TaskQueuePath, Settings.CompletedTaskPath, Settings.EventQueuePath, Settings.SessionsPath, Settings.ServerBackupPath, Settings.UpdateSearchPath })
            {
                Directory.CreateDirectory(folder);
            }

            Globals.BaseSettings = Settings;
        }

        protected string Root { get; }

        protected CommonSettings Settings { get; }

        public virtual void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
                // A file still open on some platforms; the temporary folder is left.
            }
        }
    }
}
