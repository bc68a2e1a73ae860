/*
 * Gathers a snapshot of the host and runtime into a Telemetry object, and sends disk metrics
 * through one shared Application Insights client. GetTelemetry always fills the identity fields
 * and the .NET Framework version, which it reads by walking the 64-bit registry under the NDP key.
 * Only when stats are allowed does it add the operating system, processor and resource sections.
 * Each optional section runs in its own try block, so one failure is logged at debug level and
 * appended to Errors while the others still run. Subclasses supply the logger, the disk totals and
 * the account count that GetResourceTelemetry and TrackDiskTelemetry use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Metrics.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Win32;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    public abstract class SPTelemetryHelper : ISPTelemetryHelper
    {
        protected abstract ILogger Logger { get; }
        /// <summary>
        /// Static, so every instance of every subclass shares one value; it starts at
        /// DateTime.MinValue.
        /// </summary>
        protected static DateTime LastDiskSpaceWarning = DateTime.MinValue;

        /// <summary>
        /// Created once, when the type initialises, from SPService.TelemetryConfiguration, and
        /// shared by all instances through the TelemetryClient property.
        /// </summary>
        private static TelemetryClient _telemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);

        public TelemetryClient TelemetryClient => _telemetryClient;

        public virtual Telemetry GetTelemetry(bool allowStats)
        {
            // These base fields are set outside any try block, so a failure while reading them,
            // such as an empty PublicIp list, goes to the caller instead of into Errors.
            Telemetry telemetry = new Telemetry()
            {
                StartDate = Globals.StartDate,
                Version = Globals.Version.ToString(),
                ServerGuid = Globals.BaseSettings.ServerGuid,
                Address = Globals.BaseSettings.PublicIp[0].ToIpPort(Globals.BaseSettings.PublicPort),
                Errors = string.Empty
            };

            try
            {
                // Entry names are relative to the NDP key, so the full v4 framework appears as
                // v4\Full. Any exception from the registry walk or from reading the match below is
                // logged and appended to Errors.
                DotNetVersion dotNetVersion = GetDotNetVersions()
                    .FirstOrDefault(dnv => dnv.name.SameText("v4\\Full"));
                telemetry.DotNetVersion = dotNetVersion.version;
                telemetry.DotNetRelease = dotNetVersion.release;
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "Could not get DotNet versions: " + exception.Message);
                telemetry.Errors += exception;
            }

            // Without permission for stats, only the identity fields and the .NET version are
            // returned.
            if (!allowStats)
            {
                return telemetry;
            }

            try
            {
                telemetry.OperatingSystem = OSInfo.GetOsInfo();
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "Could not fetch OperatingSystem telemetry: " + exception.Message);
                telemetry.Errors += exception;
            }

            try
            {
                telemetry.Processor = new Processor()
                {
                    Architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"),
                    Count = Environment.ProcessorCount,
                    Identifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"),
                    IsWOW64 = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") != null),
                    Virtualised = CpuInfo.CpuIsVirtualised ?? false,
                    AESNI = CpuInfo.CpuSupportsAesNI ?? false
                };
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "Could not fetch Processor telemetry: " + exception.Message);
                telemetry.Errors += exception;
            }

            try
            {
                telemetry.Resources = GetResourceTelemetry();
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "Could not fetch Resource Telemetry: " + exception.Message);
                telemetry.Errors += exception;
            }

            return telemetry;
        }

        /// <summary>
        /// Returns every NDP subkey, at any depth, that is marked installed and has a Version
        /// value; returns an empty list if the NDP key is missing.
        /// </summary>
        public List<DotNetVersion> GetDotNetVersions()
        {
            var result = new List<DotNetVersion>();

            // Opens the 64-bit view explicitly, so a 32-bit process reads the same keys as a
            // 64-bit one rather than the redirected ones.
            var software = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (RegistryKey rk = software.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\"))
            {
                if (rk != null)
                {
                    GetDotNetVersionsBelowKey(rk, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\", result);
                }
            }

            return result;
        }

        private void GetDotNetVersionsBelowKey(RegistryKey key, string ndpPathFull, List<DotNetVersion> result)
        {
            foreach (string keyName in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(keyName))
                {
                    if (subKey == null)
                    {
                        continue;
                    }

                    GetDotNetVersionInfo(subKey, ndpPathFull, result);
                    // Recurses after recording the key itself, so a key and each of its
                    // descendants can add an entry if each one qualifies.
                    GetDotNetVersionsBelowKey(subKey, ndpPathFull, result);
                }
            }
        }

        private void GetDotNetVersionInfo(RegistryKey subKey, string baseName, ICollection<DotNetVersion> result)
        {
            const string installIndicatorValueName = "Install";
            const string dotNetValueName = "Version";
            const string servicePackValueName = "SP";
            const string releaseValueName = "Release";

            // The cast needs a DWORD value. A value of another type throws InvalidCastException,
            // which ends the whole walk and is caught in GetTelemetry.
            int installIsSet = (int)subKey.GetValue(installIndicatorValueName, 0);
            if (installIsSet != 1)
            {
                return;
            }

            string dotNetVersion = (string)subKey.GetValue(dotNetValueName, "");
            if (string.IsNullOrWhiteSpace(dotNetVersion))
            {
                return;
            }
            // Removing the full NDP path turns HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework
            // Setup\NDP\v4\Full into v4\Full, the form GetTelemetry looks for. Missing SP or
            // Release values become 0.
            DotNetVersion dotNetInfo = new DotNetVersion()
            {
                name = subKey.Name.Replace(baseName, null),
                version = dotNetVersion,
                sp = (int)subKey.GetValue(servicePackValueName, 0),
                release = (int)subKey.GetValue(releaseValueName, 0)
            };

            result.Add(dotNetInfo);
        }

        /// <summary>
        /// Combines thread pool, memory and process figures with the subclass's disk and account
        /// numbers; sizes are divided by the Globals unit constants and truncated to int.
        /// </summary>
        public Resources GetResourceTelemetry()
        {
            ThreadPool.GetMaxThreads(out int threadPoolMax, out int threadPoolIOMax);
            ThreadPool.GetMinThreads(out int threadPoolMin, out int threadPoolIOMin);
            // In-use pool threads are the maximum minus the available count: with a maximum of
            // 1000 and 993 available, ThreadsThreadPool is 7.
            ThreadPool.GetAvailableThreads(out int threadPoolAv, out int threadPoolIOAv);

            var memoryMetrics = ComputerInfo.GetMemoryMetrics();
            using Process currentProcess = Process.GetCurrentProcess();

            Resources resources = new Resources()
            {
                MemoryMB = (int)(memoryMetrics.Total / Globals.OneMibibyte),
                MemUsedSystemMB = (int)(memoryMetrics.Used / Globals.OneMibibyte),
                MemUsedProcessMB = (int)(currentProcess.WorkingSet64 / Globals.OneMibibyte),
                ThreadsProcess = currentProcess.Threads.Count,
                ThreadsThreadPoolMin = threadPoolMin,
                ThreadsThreadPoolIOMin = threadPoolIOMin,
                ThreadsThreadPoolMax = threadPoolMax,
                ThreadsThreadPoolIOMax = threadPoolIOMax,
                ThreadsThreadPool = (threadPoolMax - threadPoolAv),
                ThreadsThreadPoolIO = (threadPoolIOMax - threadPoolIOAv)
            };

            // Used space is total minus free; both GB figures are truncated, so 1.9 units of used
            // space report as 1.
            GetDiskSpace(out long tDisk, out long fDisk);
            resources.DiskUsedGB = (int)((tDisk - fDisk) / Globals.OneGibibyte);
            resources.DiskSizeGB = (int)(tDisk / Globals.OneGibibyte);

            resources.Accounts = GetAccounts();

            return resources;
        }

        public abstract void GetDiskSpace(out long total, out long free);
        public abstract int GetAccounts();

        protected void TrackDiskTelemetry(long total, long free)
        {
            if (Globals.BaseSettings.FilterDiskMetrics)
            {
                return;
            }

            // Multiplying by 1d forces floating-point division, so these metrics keep the
            // fractions that DiskUsedGB and DiskSizeGB drop. Nothing is sent when
            // FilterDiskMetrics is set.
            TelemetryClient.TrackMetric("Disk Used GB", (total - free) / (Globals.OneGibibyte * 1d), null);
            TelemetryClient.TrackMetric("Disk Free GB", free / (Globals.OneGibibyte * 1d), null);
        }
    }
}
