/*
 * Reports host hardware facts: a one-line processor summary built from CpuInfo and Environment,
 * and physical memory figures read by running an OS command. GetMemoryMetrics uses wmic on Windows
 * and `free -b` on every other OS, and each property call runs the command again.
 */
namespace Renvinex.Utilities.Platform
{
    using System;
    using Strings;

    public static class ComputerInfo
    {
        /// <summary>
        /// Reading AvailablePhysicalMemory and then TotalPhysicalMemory takes two separate
        /// measurements.
        /// </summary>
        public static long AvailablePhysicalMemory => GetMemoryMetrics().Free;

        public static long TotalPhysicalMemory => GetMemoryMetrics().Total;

        public static string GetProcessorDescription()
        {
            string architecture = CpuInfo.Architecture;
            if (architecture.IsNullOrEmpty())
            {
                architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            }
            string description = "{0} x {1}".FormatWith(Environment.ProcessorCount, architecture);
            // A 32-bit process on a 64-bit OS is marked "(WOW)".
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                description += " (WOW)";
            }
            // Comparing with true treats null (unknown) the same as false.
            if (CpuInfo.CpuSupportsAesNI == true)
            {
                description += "; AES-NI";
            }
            if (CpuInfo.CpuIsVirtualised == true)
            {
                description += "; Virtualised";
            }
            return description;
        }

        public static MemoryMetrics GetMemoryMetrics()
        {
            if (!OSInfo.IsWindows)
            {
                return GetLinuxMetrics();
            }
            return GetWindowsMetrics();
        }

        private static MemoryMetrics GetWindowsMetrics()
        {
            string output = OSInfo.GetCommandOutput("wmic", "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value");
            string[] lines = output.Trim().Split('\n');
            // The first line is taken as the free figure and the second as the total, each split
            // on "=" into name and value.
            string[] freeMemoryLine = lines[0].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
            string[] totalMemoryLine = lines[1].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);

            // wmic gives kilobytes, so multiplying by 1024 turns 2048 into 2097152 bytes.
            var info = new MemoryMetrics
            {
                Total = totalMemoryLine[1].ToLong(0) * 1024,
                Free = freeMemoryLine[1].ToLong(0) * 1024
            };
            // Used is derived here, whereas the Linux path reads it from its output.
            info.Used = info.Total - info.Free;

            return info;
        }

        private static MemoryMetrics GetLinuxMetrics()
        {
            string output = OSInfo.GetCommandOutput("/bin/bash", "-c \"free -b\"");
            string[] lines = output.Split('\n');
            string[] memory = lines[1].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            var info = new MemoryMetrics
            {
                Total = memory[1].ToLong(0),
                Used = memory[2].ToLong(0),
                Free = memory[3].ToLong(0)
            };

            return info;
        }

        public class MemoryMetrics
        {
            public long Free;

            public long Total;

            public long Used;
        }
    }
}
