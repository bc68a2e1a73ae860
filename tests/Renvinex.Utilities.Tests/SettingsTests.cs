using System;
using System.IO;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Settings.Attributes;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class SettingsTests
    {
        public class SampleSettings
        {
            public string Name { get; set; }

            public int Port { get; set; } = 8443;

            [Encrypted]
            public string AdminPassword { get; set; }
        }

        [Fact]
        public void SavedSettingsLoadBackAndEncryptedValueIsNotInFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, SettingsManager.DEFAULT_STORAGE_FILENAME);
                var saved = new SampleSettings { Name = "storage-1", Port = 9443, AdminPassword = "s3cret-Passw0rd" };
                SettingsManager.Save(saved, path);

                string text = File.ReadAllText(path);
                Assert.Contains("storage-1", text);
                Assert.DoesNotContain("s3cret-Passw0rd", text);

                var loaded = new SampleSettings();
                SettingsManager.Load(path, loaded, false);
                Assert.Equal("storage-1", loaded.Name);
                Assert.Equal(9443, loaded.Port);
                Assert.Equal("s3cret-Passw0rd", loaded.AdminPassword);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
