/*
 * Finds installed Windows services whose executable path contains a given file name. It walks a
 * snapshot of the service list one entry at a time and resumes where the previous Locate call
 * stopped, so repeated calls yield successive matches. For each service it reads the PathName and
 * StartName of its Win32_Service WMI object. A match records the service name, its directory, the
 * account and the controller. Reset takes a fresh snapshot and restarts the walk, and the optional
 * onIdle callback runs before each service is examined.
 */
using System;
using System.IO;
using System.Management;
using System.ServiceProcess;
using NLog;

namespace Garmevan.StoragePlatform.Common
{
    public class ServiceLocator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string fileName;
        private readonly Action onIdle;

        private bool found;
        /// <summary>
        /// Index of the next service to examine; it persists between Locate calls.
        /// </summary>
        private int nextIndex;
        private ServiceController[] serviceControllers;
        private string serviceName;
        private string servicePath;
        private string startName;

        public ServiceLocator(string fileName, Action onIdle = null)
        {
            this.fileName = fileName;
            this.onIdle = onIdle;
        }

        public string ServicePath => servicePath;

        public string ServiceName => serviceName;

        public bool Found => found;
        public string StartName => startName;

        public string PathName { get; private set; }
        public ServiceController Controller { get; private set; }

        public bool Locate()
        {
            Logger.Info("Searching for services referencing {0}", fileName);

            // StartName and Controller are not cleared and keep values from an earlier match when
            // this search finds nothing.
            found = false;
            servicePath = null;
            serviceName = null;

            // The first call loads the service list lazily; later calls keep the same snapshot
            // until Reset.
            if (serviceControllers == null)
            {
                Reset();
            }

            for (var i = nextIndex; i < serviceControllers.Length; i++)
            {
                // Advanced before any work, so a match or an exception on this entry is not
                // revisited by the next call.
                nextIndex = i + 1;
                try
                {
                    var controller = serviceControllers[i];

                    onIdle?.Invoke();

                    // A failing lookup, such as a name that breaks the WQL key, is caught below
                    // and the scan moves on.
                    var managementPath = new ManagementPath($"Win32_Service.Name='{controller.ServiceName}'");
                    using (var mobject = new ManagementObject(managementPath))
                    {
                        var path = GetValue(mobject, "PathName") ?? string.Empty;
                        PathName = path;
                        // Only leading and trailing quotes and spaces are removed, so
                        // "\"C:\\Svc\\app.exe\"" becomes C:\Svc\app.exe, while text after a
                        // closing quote keeps that quote.
                        path = path.Trim('"', ' ');

                        // The match is a case-insensitive substring test, so fileName may also
                        // match text inside the service's arguments.
                        var fileIndex = path.LastIndexOf(fileName, StringComparison.OrdinalIgnoreCase);
                        if (fileIndex >= 0)
                        {
                            found = true;

                            if (fileIndex == 0)
                            {
                                // The service image file is the same as the executable one
                                servicePath = Path.GetDirectoryName(fileName);
                            }
                            else
                            {
                                // The service image file is different from the executable one
                                servicePath = path.Substring(0, fileIndex - 1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            }

                            startName = GetValue(mobject, "StartName") ?? string.Empty;
                            serviceName = controller.ServiceName;
                            Controller = controller;
                            Logger.Info("Found service referencing {0}: {1}, running as {2}, path: {3} (PathName: {4})", fileName, serviceName, startName, servicePath, PathName);
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info("Exception while looking for service referencing {0}: {1}", fileName, ex);
                }
            }

            // Pinned at the end, so every later Locate returns false until Reset is called.
            nextIndex = serviceControllers.Length;
            Logger.Info("Completed searching for services referencing {0}", fileName);
            return false;
        }

        private static string GetValue(ManagementBaseObject mobject, string propertyName)
        {
            try
            {
                // A property whose value is null yields null; a missing property throws, which is
                // logged at Trace and also yields null.
                return (string)mobject.Properties[propertyName].Value;
            }
            catch (Exception ex)
            {
                Logger.Trace("Property not present: {0} ({1})", propertyName, ex);
            }

            return null;
        }

        public void Reset()
        {
            nextIndex = 0;
            // GetServices captures the services installed at this moment; ones added later are not
            // seen until the next Reset.
            serviceControllers = ServiceController.GetServices();
        }
    }
}
