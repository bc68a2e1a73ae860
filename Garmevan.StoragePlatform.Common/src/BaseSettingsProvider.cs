namespace Garmevan.StoragePlatform.Common
{
   /// <summary>
   /// Provides the common settings
   /// </summary>
   public class BaseSettingsProvider : IBaseSettingsProvider
   {
      /// <summary>
      /// Gets Storage Platform Common settings.
      /// </summary>
      /// <returns></returns>
      public CommonSettings GetBaseSettings()
      {
         // This returns the shared global settings, which may be null.
         return Globals.BaseSettings;
      }
   }
}
