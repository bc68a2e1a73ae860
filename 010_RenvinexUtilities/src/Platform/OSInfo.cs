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
