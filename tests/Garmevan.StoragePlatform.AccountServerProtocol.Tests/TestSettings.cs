using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Renvinex.Utilities.Settings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The account server's settings folder for this test run (a temporary folder, as the environment variable
    /// SettingsFolder names it for the program), set before the program's settings are first read.
    /// </summary>
    public static class TestSettings
    {
        public const string Collection = "AccountServer program";
        public const string AdminPassword = "test admin password";

        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "sp-as-tests-" + Guid.NewGuid().ToString("N"), "AS_Service");

        public static void Use()
        {
            Directory.CreateDirectory(Folder);
            if (SettingsManager.SettingsFolder != Folder)
            {
                SettingsManager.SettingsFolder = Folder;
            }

            // The program's settings are read from there, as on its start.
            Assert.NotNull(AccountServer.ASGlobals.Settings);
        }

        /// <summary>A port on the loopback address that nothing listens on.</summary>
        public static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }
    }

    /// <summary>The program's settings and managers are static: its tests run one at a time.</summary>
    [CollectionDefinition(TestSettings.Collection, DisableParallelization = true)]
    public class AccountServerProgramCollection : ICollectionFixture<AccountServerHost>
    {
    }
}
