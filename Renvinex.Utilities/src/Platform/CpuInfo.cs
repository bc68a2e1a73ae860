using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.Platform
{
    public static class CpuInfo
    {
        public static readonly string Architecture;

        /// <summary>
        /// Determines whether the current Cpu supports AES (Advanced Encryption Standard) New Instructions
        /// </summary>
        /// <remarks>
        /// Set to null if the current Operating System is neither Windows nor Linux
        /// </remarks>
        public static readonly bool? CpuSupportsAesNI;

        public static readonly bool? CpuIsVirtualised;

        [DllImport("Native.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CPU_ID(out CPUInfo cpuInfo, int infoType);

        /// <summary>
        /// The type initializer runs once. A SystemException leaves any fields not yet set at null,
        /// so callers must handle the unknown case.
        /// </summary>
        static CpuInfo()
        {
            try
            {
                if (OSInfo.IsWindows)
                {
                    Architecture = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");

                    // Determine whether the processor is a virtual machine, reference http://www.sandpile.org/x86/cpuid.htm

                    // Call CPUID with the eax register set to 1
                    CpuInfo.CPU_ID(out CPUInfo cpuinfo, 0x00000001);

                    // Bit 31 of ecx should be 0 for an actual processor
                    CpuIsVirtualised = (cpuinfo.ECX & (1 << 31)) != 0;

                    // Bit 25 of ECX determines support for AES instructions
                    CpuSupportsAesNI = (cpuinfo.ECX & (1 << 25)) != 0;
                }
                else if (OSInfo.IsLinux)
                {
                    // Keys are looked up case-insensitively because of the comparer used in
                    // GetLinuxLsCpuOutput.
                    var values = GetLinuxLsCpuOutput();

                    values.TryGetValue("Architecture", out Architecture);
                    var hasFlags = values.TryGetValue("Flags", out string flags);
                    // The space-padded search matches whole flags only, so a longer flag beginning
                    // with "aes" does not match. A flag at the very start or end of the list will
                    // not match either.
                    CpuSupportsAesNI = hasFlags && flags.Contains(" aes ");
                    CpuIsVirtualised = hasFlags && flags.Contains(" hypervisor ");
                }
            }
            catch (System.SystemException)
            {
                // Ignore problems trying to find processor information
            }
        }

        private static Dictionary<string, string> GetLinuxLsCpuOutput()
        {
            var lsCpuOutput = OSInfo.GetCommandOutput("lscpu");
            return lsCpuOutput.GetLines()
                .Select(line => line.Split(':'))
                .Where(lineElements => lineElements.Length == 2)
                .ToDictionary(lineElements => lineElements[0].Trim(), lineElements => lineElements[1].Trim(), System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The field order EAX, EBX, ECX, EDX must stay as it is, because the native call fills the
        /// struct by position.
        /// </summary>
        private struct CPUInfo
        {
            internal readonly int EAX;
            internal readonly int EBX;
            internal readonly int ECX;
            internal readonly int EDX;
        }
    }
}
