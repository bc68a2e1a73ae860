using System;
using System.Configuration;

namespace Renvinex.Utilities.Settings
{
    /// <summary>
    /// Functions for reading values directly from app.config. Not for settings files handled by SettingsManager/SettingsSerializer.
    /// </summary>
    public static class AppDotConfig
    {
        #region AppSetting Getters

        /// <summary>
        /// This is for app.config settings only and never for user settings files. Reads appSetting keys directly from App.Config
        /// </summary>
        /// <typeparam name="T">Type corresponding to expected app.config setting</typeparam>
        public static T GetAppSetting<T>(string key, T defaultValue)
        {
            // Returns null when the key is absent, and the default is used in that case.
            string appSetting = ConfigurationManager.AppSettings[key];
            try
            {
                // Version is not IConvertible, so it is built with its own constructor before the
                // cast. Any other type goes through Convert.ChangeType.
                return appSetting == null ? defaultValue :
                    typeof(T) == typeof(Version) ? (T)Convert.ChangeType(new Version(appSetting), typeof(T)) : (T)Convert.ChangeType(appSetting, typeof(T));
            }
            catch (Exception)
            {
                // A failed conversion of any kind yields the default instead of throwing.
                return defaultValue;
            }
        }

        /// <summary>
        /// This is for app.config settings only and never for user settings files. Reads a TimeSpan setting, returning the default when missing or unparsable.
        /// </summary>
        public static TimeSpan GetAppSetting(string key, TimeSpan defaultValue)
        {
            string appSetting = ConfigurationManager.AppSettings[key];
            try
            {
                TimeSpan ts;
                // An unparsable value counts the same as a missing one.
                return (appSetting == null || !TimeSpan.TryParse(appSetting, out ts)) ? defaultValue : ts;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        #endregion

    }
}
