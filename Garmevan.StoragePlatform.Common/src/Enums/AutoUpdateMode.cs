namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum AutoUpdateMode
  {
    /// <summary>
    /// Default is 0, so an unset mode is neither Yes nor No.
    /// </summary>
    Default = 0,
    Yes = 1,
    No = 2,
    // Members used by the servers' code.
    DEFAULT,
    MUSTNOT
  }
}
