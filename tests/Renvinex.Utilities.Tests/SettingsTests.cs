/*
 * These tests save a settings object to a file with SettingsManager, load it back into a fresh
 * object and check the values. Three things are checked: a value marked [Encrypted] is not written
 * out as plain text, list items and nested objects come back, and a value the loader cannot parse
 * leaves that property at its default while the other properties still load. Each test works in
 * its own temporary folder and deletes it in a finally block, so a failed assertion still removes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Settings.Attributes;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Sample settings type. Its attributes, initialisers and property kinds (string, int,
        /// list, nested object, Version) are the cases the loader has to handle.
        /// </summary>
        public class SampleSettings
        {
            public string Name { get; set; }

            /// <summary>
            /// The attribute and the initialiser both give 8443. The third test relies on the
            /// loaded Port staying 8443 when the file holds an unreadable value.
            /// </summary>
            [DefaultValue(8443)]
            public int Port { get; set; } = 8443;

            /// <summary>
            /// The first test checks that this property round-trips but its plain text never
            /// appears in the saved file.
            /// </summary>
            [Encrypted]
            public string AdminPassword { get; set; }

            /// <summary>
            /// Initialised to an empty list so that items can be added before saving and loaded
            /// ones have a list to go into.
            /// </summary>
            public List<SampleShare> Shares { get; set; } = new List<SampleShare>();

            public SampleProxy Proxy { get; set; }

            public Version Version { get; set; }
        }

        public class SampleShare
        {
            /// <summary>
            /// A share created with no values has Quota 0, which equals this default. The second
            /// test uses such a share.
            /// </summary>
            [DefaultValue(0)]
            public int Quota { get; set; }
        }

        public class SampleProxy
        {
            public string Host { get; set; }
        }

        [Fact]
        public void SavedSettingsLoadBackAndEncryptedValueIsNotInFile()
        {
            // A Guid in "N" format gives each run its own folder, so tests running in parallel do
            // not share a settings file.
            string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, SettingsManager.DEFAULT_STORAGE_FILENAME);
                var saved = new SampleSettings { Name = "storage-1", Port = 9443, AdminPassword = "s3cret-Passw0rd" };
                SettingsManager.Save(saved, path);

                string text = File.ReadAllText(path);
                Assert.Contains("storage-1", text);
                // Searching the raw file text shows that the password is written in some other
                // form.
                Assert.DoesNotContain("s3cret-Passw0rd", text);

                var loaded = new SampleSettings();
                SettingsManager.Load(path, loaded, false);
                Assert.Equal("storage-1", loaded.Name);
                Assert.Equal(9443, loaded.Port);
                // The password loaded back equals the original, so the saved form can be reversed
                // by Load.
                Assert.Equal("s3cret-Passw0rd", loaded.AdminPassword);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SavedListItemAtDefaultsAndNestedSettingsLoadBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, SettingsManager.DEFAULT_STORAGE_FILENAME);
                var saved = new SampleSettings { Proxy = new SampleProxy { Host = "proxy-1" }, Port = 9443 };
                // This share has every value at its default. The count of 2 checked below shows it
                // is still written as a list item and not dropped.
                saved.Shares.Add(new SampleShare());
                saved.Shares.Add(new SampleShare { Quota = 5 });
                SettingsManager.Save(saved, path);

                var loaded = new SampleSettings();
                SettingsManager.Load(path, loaded, false);
                Assert.Equal(2, loaded.Shares.Count);
                // Index 1 is the share with Quota 5, so the items also keep their order.
                Assert.Equal(5, loaded.Shares[1].Quota);
                Assert.Equal("proxy-1", loaded.Proxy?.Host);
                Assert.Equal(9443, loaded.Port);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UnreadableValuesKeepTheirDefaultsAndTheOtherSettingsLoad()
        {
            string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, SettingsManager.DEFAULT_STORAGE_FILENAME);
                // "none" cannot be read as an int and "1.x" cannot be read as a Version. Name
                // comes after both, which shows that reading continues past the failed elements.
                File.WriteAllText(path, "<Configuration><Port>none</Port><Version>1.x</Version><Name>storage-1</Name></Configuration>");

                var loaded = new SampleSettings();
                SettingsManager.Load(path, loaded, false);
                // 8443 comes from the initialiser because the file value could not be read.
                // Version stays null for the same reason.
                Assert.Equal(8443, loaded.Port);
                Assert.Null(loaded.Version);
                Assert.Equal("storage-1", loaded.Name);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
