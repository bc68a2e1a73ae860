using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum CloudProvider
  {
    /// <summary>
    /// Later members count up from 0, so AzureFiles is 1, AzureBlob 2 and S3 3.
    /// </summary>
    Unc = 0,
    AzureFiles,
    AzureBlob,
    S3,
    // Members used by the servers' code.
    Azure
  }
}
