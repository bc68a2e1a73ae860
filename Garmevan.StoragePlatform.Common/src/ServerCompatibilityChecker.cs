/*
 * Checks whether a remote server at ip:port meets minimum requirements by querying it through
 * service proxies logged in as "admin". They use the given password or, when that is null, the
 * configured admin password. One check accepts any reported .NET version at or above 4.7.2. The
 * other reads telemetry and needs OS version 601 or higher on a processor not reported as "x86".
 * In both checks, IOException is logged and rethrown, and any other exception is logged and turned
 * into false.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.api.system;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common
{
    public class ServerCompatibilityChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static bool IsDotNetSupported(string ip, int port, string password = null)
        {
            //Default to 4.7.2 as this will always be compliant with .NET standard 2.0
            var minimumVersion = new Version("4.7.2");

            try
            {
                using (var systemProxy = new SPSystemApiServiceProxy(ip, port, "admin", password ?? Globals.BaseSettings.AdminPass, true))
                {
                    var dotnetversions = systemProxy.GetDotNetVersions();
                    // Version compares component by component: "4.8" passes because 8 > 7, while
                    // "4.7" fails because its missing build (-1) is below 2. A malformed string
                    // throws inside Any and ends in the general catch, returning false.
                    if(dotnetversions.Any(v => new Version(v.version) >= minimumVersion))
                        return true;
                }
            }
            catch (IOException e)
            {
                logger.Error(e, e.Message);
                // Connection-level IO failures reach the caller so they are not mistaken for an
                // unsupported server.
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }

            return false;
        }

        public static bool IsOSSupported(string ip, int port, string password = null)
        {
            try
            {
                using (var commonProxy = new CommonServerServiceProxy(ip, port, "admin", password ?? Globals.BaseSettings.AdminPass, true))
                {
                    // Passing true to GetTelemetry is required by the proxy call; the result
                    // supplies both the OS version and the processor architecture.
                    var telemetry = commonProxy.GetTelemetry(true);
                    logger.Debug("OS Version detected as: {0}", telemetry.OperatingSystem.Version);

                    // OS version 601 and above is Windows Server 2008 R2 and above, SP1 is reported as 602
                    // SP1 is required for X64 systems
                    if (telemetry.OperatingSystem.Version >= 601
                        && telemetry.Processor.Architecture != "x86")
                    {
                        return true;
                    }
                }
            }
            catch (IOException e)
            {
                logger.Error(e, e.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }

            return false;
        }
    }
}
