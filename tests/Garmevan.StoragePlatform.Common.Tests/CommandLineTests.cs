/*
 * Runs the host entry point SPService.Execute with a stub host type and checks what its switches
 * leave behind: the saved settings file, the ServiceName environment variable and the host's own
 * switch handler. Execute receives a type rather than an instance, so each test passes its
 * settings in through the static HostSettings field and reads CheckHandled back from a static. The
 * assembly-wide setting that disables test parallelization keeps these statics from leaking
 * between tests.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities.Settings;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The command line of a service host (<see cref="SPService.Execute(Type, string[])"/>).
    /// </summary>
    public class CommandLineTests : CommonTestContext
    {
        /// <summary>
        /// A host whose switches never start the server; "Check" is its own switch.
        /// </summary>
        public class TestHost : SPService
        {
            public static CommonSettings HostSettings;
            public static bool CheckHandled;

            protected override CommonSettings Settings => HostSettings;

            protected override void InitOutgoingComms()
            {
            }

            /// <summary>
            /// Throwing here makes any switch that went on to listen fail the test instead of
            /// opening a port.
            /// </summary>
            protected override SPCommsManager InitIncomingComms() => throw new InvalidOperationException("The test host does not listen");

            protected override ISPServerManager InitServerManager() => throw new InvalidOperationException("The test host has no server");

            protected override void SaveSettings() => SettingsManager.Save(HostSettings);

            protected override bool HandleCustomParameters(CommandLineContext context)
            {
                // The key has no leading dash: the argument "-Check" is expected to arrive as
                // "Check".
                CheckHandled = context.Parameters.ContainsKey("Check");
                return CheckHandled;
            }
        }

        private CommonSettings LoadSavedSettings()
        {
            var saved = new CommonSettings();
            SettingsManager.Load(SettingsManager.SettingsFilePath, saved, false);
            return saved;
        }

        [Fact]
        public void ConfigureWritesTheNamedSettingsAndTheServiceName()
        {
            TestHost.HostSettings = Settings;

            // The name=value pairs after -Configure are expected back from the saved file, so
            // PublicPort reads 9443 and SessionContextTtl reads 45.
            int exitCode = SPService.Execute(typeof(TestHost), new[] { "-Configure", "PublicPort=9443", "SessionContextTtl=45", "-ServiceName=SP_Test" });

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(SettingsManager.SettingsFilePath));
            CommonSettings saved = LoadSavedSettings();
            Assert.Equal(9443, saved.PublicPort);
            Assert.Equal(45, saved.SessionContextTtl);
            Assert.Equal("SP_Test", Environment.GetEnvironmentVariable("ServiceName"));
        }

        [Fact]
        public void SettingsSwitchIsSavedBeforeTheHostsOwnSwitchRuns()
        {
            TestHost.HostSettings = Settings;

            int exitCode = SPService.Execute(typeof(TestHost), new[] { "-settings.AdminPass=N3w-Pass", "-Check" });

            Assert.Equal(0, exitCode);
            Assert.True(TestHost.CheckHandled);
            Assert.Equal("N3w-Pass", LoadSavedSettings().AdminPass);
            // Loading gives the new password back, yet the file's raw text must not contain it, so
            // the settings store writes it in some other form.
            Assert.DoesNotContain("N3w-Pass", File.ReadAllText(SettingsManager.SettingsFilePath));
        }

        [Fact]
        public void UnknownSettingIsReportedAndTheOthersAreStillSaved()
        {
            TestHost.HostSettings = Settings;

            int exitCode = SPService.Execute(typeof(TestHost), new[] { "-Configure", "NoSuchSetting=1", "DaysToKeepLogFiles=7" });

            // The unknown name doesn't stop the run: the pair after it is still applied and saved.
            Assert.Equal(0, exitCode);
            Assert.Equal(7, LoadSavedSettings().DaysToKeepLogFiles);
        }
    }
}
