namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPSettingsHelper
  {
    void SaveSettings();

    void SendSettingsToAS();

    void SaveSettings(
      bool sendToAS);
  }
}
