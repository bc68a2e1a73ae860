// Stand-in for Microsoft.ApplicationInsights.WindowsServer.DeviceTelemetryInitializer, which the served 2.23.0 package
// has only for .NET Framework: Setup App.xaml.cs adds it to the telemetry configuration. Own code written from that
// caller: it fills the device fields of each item's telemetry context with this machine's values, where they are
// still empty.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace Microsoft.ApplicationInsights.WindowsServer
{
    /// <summary>Sets the device fields (type, id, operating system, maker and model) of the telemetry.</summary>
    public class DeviceTelemetryInitializer : ITelemetryInitializer
    {
        private static readonly Lazy<string> HostName = new Lazy<string>(GetHostName);
        private static readonly Lazy<string> OemName = new Lazy<string>(() => ReadDmi("sys_vendor"));
        private static readonly Lazy<string> Model = new Lazy<string>(() => ReadDmi("product_name"));

        /// <inheritdoc />
        public void Initialize(ITelemetry telemetry)
        {
            if (telemetry == null)
            {
                return;
            }

            var device = telemetry.Context.Device;
            if (string.IsNullOrEmpty(device.Type))
            {
                device.Type = "PC";
            }
            if (string.IsNullOrEmpty(device.Id))
            {
                device.Id = HostName.Value;
            }
            if (string.IsNullOrEmpty(device.OperatingSystem))
            {
                device.OperatingSystem = RuntimeInformation.OSDescription;
            }
            if (string.IsNullOrEmpty(device.OemName))
            {
                device.OemName = OemName.Value;
            }
            if (string.IsNullOrEmpty(device.Model))
            {
                device.Model = Model.Value;
            }
        }

        private static string GetHostName()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        /// <summary>The machine's maker and model, where the system shows them (Linux: /sys/class/dmi/id); else null.</summary>
        private static string ReadDmi(string name)
        {
            try
            {
                var path = Path.Combine("/sys/class/dmi/id", name);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
