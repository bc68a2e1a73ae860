// Stand-in for Microsoft.ApplicationInsights.WindowsServer.UnhandledExceptionTelemetryModule, which the served 2.23.0
// package has only for .NET Framework: Setup App.xaml.cs initializes it with the telemetry configuration. Own code
// written from that caller: it sends each exception that nothing handles to a telemetry client of that configuration
// and flushes it, as the process ends after such an exception.
using System;

using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Microsoft.ApplicationInsights.WindowsServer
{
    /// <summary>Sends the application domain's unhandled exceptions as critical exception telemetry.</summary>
    public class UnhandledExceptionTelemetryModule : ITelemetryModule
    {
        private TelemetryClient telemetryClient;

        /// <inheritdoc />
        public void Initialize(TelemetryConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (telemetryClient == null)
            {
                telemetryClient = new TelemetryClient(configuration);
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject));
            telemetryClient.TrackException(new ExceptionTelemetry(exception) { SeverityLevel = SeverityLevel.Critical });
            telemetryClient.Flush();
        }
    }
}
