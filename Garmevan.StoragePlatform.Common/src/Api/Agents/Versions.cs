namespace Garmevan.StoragePlatform.Common.Api.Agents
{
  /// <inheritdoc />
  public class Versions
  {
      /// <inheritdoc />
      public string MinRequiredVersion { get; set; }

      /// <inheritdoc />
      public string MaxAvailableVersion { get; set; }
  }
}
