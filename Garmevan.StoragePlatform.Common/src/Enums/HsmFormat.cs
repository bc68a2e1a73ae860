namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum HsmFormat
  {
    /// <summary>
    /// Directory is 0, so an unset HSM format reads as Directory.
    /// </summary>
    Directory = 0,
    TarFile = 1,
    CloudStorage = 2,
    // Members used by the servers' code.
    Tar
  }
}
