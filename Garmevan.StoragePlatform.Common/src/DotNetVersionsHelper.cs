/*
 * Builds a list of installed .NET versions. Outside Windows the list holds one entry for the
 * running runtime. On Windows it holds one entry for each registry key that has a string Version
 * value, taken from the 'v' subkeys of the NDP key and from their direct children.
 * GetDotNetVersions walks the keys and hands each one to AddVersion, so the entries follow the
 * registry's enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Microsoft.Win32;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Lists the .NET Framework versions installed on Windows (the NDP registry keys), and the running
    /// runtime elsewhere.
    /// </summary>
    public class DotNetVersionsHelper : IDotNetVersionsHelper
    {
        public List<DotNetVersion> GetDotNetVersions()
        {
            var versions = new List<DotNetVersion>();
            // There is no registry outside Windows, so the only entry is the current runtime's
            // description with Environment.Version, and sp and release keep their defaults.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                versions.Add(new DotNetVersion { name = RuntimeInformation.FrameworkDescription, version = Environment.Version.ToString() });
                return versions;
            }

            // The 64-bit view is asked for explicitly, so a 32-bit process reads the same NDP keys
            // as a 64-bit one.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var ndp = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                // When the NDP key is absent, the empty list is returned.
                if (ndp == null)
                {
                    return versions;
                }

                foreach (string name in ndp.GetSubKeyNames())
                {
                    // Only subkeys whose names start with 'v' are read, such as 'v4.0'; all others
                    // are skipped.
                    if (!name.StartsWith("v"))
                    {
                        continue;
                    }

                    using (var key = ndp.OpenSubKey(name))
                    {
                        // The version key counts when it has a Version value of its own. Each
                        // child key is then added under a joined name, for example 'v4' and 'Full'
                        // become 'v4\Full'.
                        AddVersion(versions, name, key);
                        foreach (string subName in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(subName))
                            {
                                AddVersion(versions, name + "\\" + subName, subKey);
                            }
                        }
                    }
                }
            }

            return versions;
        }

        private static void AddVersion(List<DotNetVersion> versions, string name, RegistryKey key)
        {
            // A null key, or a key whose Version value is missing or not a string, adds nothing.
            // An SP or Release value that is missing or not an int becomes 0.
            if (key?.GetValue("Version") is string version)
            {
                versions.Add(new DotNetVersion
                {
                    name = name,
                    version = version,
                    sp = key.GetValue("SP") is int sp ? sp : 0,
                    release = key.GetValue("Release") is int release ? release : 0
                });
            }
        }
    }
}
