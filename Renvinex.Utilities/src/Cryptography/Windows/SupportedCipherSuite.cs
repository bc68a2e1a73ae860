using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Renvinex.Utilities.Platform;

namespace Renvinex.Utilities.Cryptography.Windows
{
    public static class SupportedCipherSuite
    {
        private struct CRYPT_CONTEXT_FUNCTIONS
        {
            public uint cFunctions;
            public IntPtr rgpszFunctions;
        }

        private const uint CRYPT_LOCAL = 0x00000001;
        private const uint NCRYPT_SCHANNEL_INTERFACE = 0x00010002;

        [DllImport("BCrypt.dll", CharSet = CharSet.Unicode)]
        private static extern uint BCryptEnumContextFunctions(
            uint dwTable,
            string pszContext,
            uint dwInterface,
            ref uint pcbBuffer,
            ref IntPtr ppBuffer);

        [DllImport("BCrypt.dll")]
        private static extern void BCryptFreeBuffer(IntPtr pvBuffer);

        /// <summary>
        /// Returns a list of cipher suites that are enabled on the current system and match any of the provided ciphers values.
        /// Cipher suites not included in the list are disabled.
        /// </summary>
        /// <param name="weakCiphersToCheck">List of weak ciphers to check for in system's enabled cipher suites.</param>
        /// <returns>List of cipher suites that are enabled on the system.</returns>
        public static List<string> EnabledCiphers(string[] weakCiphersToCheck)
        {
            if (!OSInfo.IsWindows)
            {
                return new List<string>();
            }

            return GetSystemCipherSuites()
                .Where(suite => weakCiphersToCheck.Any(suite.Contains))
                .ToList();
        }

        /// <summary>
        /// Gets a list of cipher suites in their preferred order, as found in the operating system.
        /// </summary>
        /// <returns>List of cipher suites in their preferred order, as found in the operating system.</returns>
        private static IEnumerable<string> GetSystemCipherSuites()
        {
            var pBuffer = IntPtr.Zero;
            try
            {
                uint cBuffer = 0;
                var status = BCryptEnumContextFunctions(
                    CRYPT_LOCAL,
                    "SSL",
                    NCRYPT_SCHANNEL_INTERFACE,
                    ref cBuffer,
                    ref pBuffer);

                if (status != 0)
                {
                    return new string[0];
                }

                var functions = (CRYPT_CONTEXT_FUNCTIONS)Marshal.PtrToStructure(pBuffer, typeof(CRYPT_CONTEXT_FUNCTIONS));

                var functionsPointer = functions.rgpszFunctions;
                var cipherSuites = new string[functions.cFunctions];
                for (var i = 0; i < functions.cFunctions; i++)
                {
                    cipherSuites[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(functionsPointer));
                    functionsPointer += IntPtr.Size;
                }

                return cipherSuites;
            }
            finally
            {
                BCryptFreeBuffer(pBuffer);
            }
        }
    }
}
