/*
 * Server name, version and uptime, all held as strings.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  public struct ServiceStatus
  {
    public string ServerName;
    public string Version;
    public string UpTime;
  }
}
