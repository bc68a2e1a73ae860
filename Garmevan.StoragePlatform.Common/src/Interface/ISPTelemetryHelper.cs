/*
 * Telemetry contract built around an Application Insights TelemetryClient. GetDiskSpace returns
 * total and free space as long out values, and GetTelemetry takes an allowStats switch.
 */
using Garmevan.StoragePlatform.Common.Structs;
using Microsoft.ApplicationInsights;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPTelemetryHelper
  {
    TelemetryClient TelemetryClient { get; }

    void GetDiskSpace(out long total, out long free);

    int GetAccounts();

    Telemetry GetTelemetry(bool allowStats);

    List<DotNetVersion> GetDotNetVersions();

    Resources GetResourceTelemetry();
  }
}
