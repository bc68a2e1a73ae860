using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum StartupMode
  {
    /// <summary>
    /// NoLicenceInfo is 0, so an unset mode is neither Normal nor Recovery.
    /// </summary>
    NoLicenceInfo = 0,
    Normal,

    // Indicates service is running in recovery mode.
    Recovery
  }
}
