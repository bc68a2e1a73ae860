using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Renvinex.Utilities.Platform
{
    /// <summary>
    /// The operating system the process runs on, and running its commands.
    /// </summary>
    public static class OSInfo
    {
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// <summary>Any system other than Windows (Linux, macOS, BSD).</summary>
        public static bool IsUnix => !IsWindows;

        /// <summary>The operating system as telemetry reports it.</summary>
        [System.Serializable]
        public struct SPOperatingSystem
        {
            /// <summary>The system's own description, e.g. "Ubuntu 24.04 LTS" or "Microsoft Windows 10.0.20348".</summary>
            public string Name;

            /// <summary>The version as major * 100 + minor, e.g. 601 for Windows 6.1.</summary>
            public int Version;
        }

        public static SPOperatingSystem GetOsInfo()
        {
            System.Version version = System.Environment.OSVersion.Version;
            return new SPOperatingSystem
            {
                Name = RuntimeInformation.OSDescription,
                Version = version.Major * 100 + version.Minor
            };
        }

        /// <summary>The system, its architecture and the .NET runtime, for the log.</summary>
        public static string GetPlatformDescription()
        {
            return RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() + "), " + RuntimeInformation.FrameworkDescription;
        }

        /// <summary>Runs a program and returns what it wrote to its standard output.</summary>
        public static string GetCommandOutput(string fileName, string arguments = "")
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
