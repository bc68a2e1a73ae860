using System;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    /// <summary>
    /// One storage server per test run: a settings folder and two storage volumes in a temporary
    /// folder, loaded the way the server loads them (SSGlobals reads SSSettings from the settings folder).
    /// </summary>
    internal static class ServerFixture
    {
        private static readonly object initLock = new object();
        private static string root;

        public static string Root
        {
            get
            {
                lock (initLock)
                {
                    if (root == null)
                    {
                        root = Path.Combine(Path.GetTempPath(), "ss-tests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(root);
                        SettingsManager.SettingsFolder = Path.Combine(root, "Settings");
                        Directory.CreateDirectory(SettingsManager.SettingsFolder);
                        SSSettings settings = SSGlobals.Settings;
                        settings.AllowProtectedSet = true;
                        settings.AdminPass = "admin-pass";
                        settings.ServerGuid = Guid.NewGuid().ToString();
                        settings.StorageVolumes = new[] { Path.Combine(root, "Volume1"), Path.Combine(root, "Volume2") };
                        foreach (string volume in settings.StorageVolumes)
                        {
                            Directory.CreateDirectory(volume);
                        }

                        Directory.CreateDirectory(settings.TaskQueuePath);
                        Directory.CreateDirectory(settings.CompletedTaskPath);
                        Directory.CreateDirectory(settings.EventQueuePath);
                    }

                    return root;
                }
            }
        }

        public static string Volume1 => Path.Combine(Root, "Volume1");

        public static string Volume2 => Path.Combine(Root, "Volume2");
    }
}
