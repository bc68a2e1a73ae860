using NLog;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Renvinex.Utilities.Settings
{
    /// <summary>
    /// Loads and saves one settings file per process. The last load or save records the file's
    /// write time, which LoadIfChanged compares against.
    /// </summary>
    public static class SettingsManager
    {
        #region Private fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public const string DEFAULT_STORAGE_FILENAME = "Settings.xml";
        private static string settingsFolder;

        #endregion

        #region Settings folder

        public static string SettingsFolder
        {
            get
            {
                // The folder is resolved once and then cached. Setting it to null or empty causes
                // it to be resolved again on the next read.
                if (settingsFolder.IsNullOrEmpty())
                {
                    // The environment variable takes precedence. The app.config value is used only
                    // when the variable is unset, and the default only when both are null or
                    // empty.
                    string path = System.Environment.GetEnvironmentVariable("SettingsFolder")    // allow env var to override app.config
                        ?? ConfigurationManager.AppSettings["SettingsFolder"];

                    if (string.IsNullOrEmpty(path))
                    {
                        // Default to a folder named after the entry assembly under common application data
                        string root = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        // The entry assembly may be null when called from unmanaged code; fall back to this assembly.
                        Assembly entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

                        path = root.CombinePath(entryAssembly.GetName().Name);
                    }

                    // Expand tokens, localize separators and drop any trailing separator
                    settingsFolder = path.ExpandTokens().LocalizeSeparators().TrimEnd(Storage.PathSeparators);
                }
                return settingsFolder;
            }
            set { settingsFolder = value; }
        }

        #endregion

        public static string SettingsFilePath
        {
            get { return Path.Combine(SettingsFolder, DEFAULT_STORAGE_FILENAME); }
        }

        /// <summary>
        /// Shared by every settings type and path. A load or save of any file with caching enabled
        /// replaces the recorded time.
        /// </summary>
        private static DateTime lastWriteTimeUtc;

        /// <summary>
        /// Convenience method when properties of instance are configurable in the [DefaultValue(..)] attributes of their declarations.
        /// Otherwise, instance will remain new preventing the setting file from being created until the next call to Save(..).
        /// </summary>
        public static T Load<T>() where T : class, new()
        {
            return Load(new T());
        }

        public static bool LoadIfChanged<T>(T instance) where T : class
        {
            var file = SettingsFilePath;
            var newWriteTimeUtc = File.GetLastWriteTimeUtc(file);
            // When the file is missing, GetLastWriteTimeUtc returns a fixed sentinel time rather
            // than throwing. The load then runs only if that sentinel differs from the recorded
            // time.
            if (newWriteTimeUtc == lastWriteTimeUtc)
                return false;
            logger.Trace("Reloading settings file with LastWriteTimeUtc {0} (previously {1})", newWriteTimeUtc, lastWriteTimeUtc);
            Load(file, instance, true);
            return true;
        }

        /// <summary>
        /// Loads the object instance's properties from the settings file, or default values when file does not exist.
        /// </summary>
        /// <typeparam name="T">Type of instance, must be a class</typeparam>
        /// <param name="instance">Instance providing public read/write properties</param>
        /// <returns>The same instance</returns>
        public static T Load<T>(T instance) where T : class
        {
            Load(SettingsFilePath, instance);
            return instance;
        }

        /// <summary>
        /// Loads type T settings from a given file path.
        /// </summary>
        /// <typeparam name="T">Type of instance, must be a class</typeparam>
        /// <param name="path">Path to the settings file</param>
        /// <param name="instance">The settings instance to populate</param>
        /// <param name="cache">Whether to remember the file's last write time</param>
        public static void Load<T>(string path, T instance, bool cache = true) where T : class
        {
            try
            {
                // Only an IOException triggers the fallback. Errors thrown while deserializing
                // reach the caller.
                LoadFromFile(path, instance, cache);
            }
            catch (IOException ex)
            {
                logger.Debug(ex, "Unable to load settings file from {0}; {1}", path, ex.Message);

                // Fall back to the latest archived copy, if any, and restore it to path.
                var exportPath = Storage.GetLatestArchive(path);
                if (null != exportPath)
                {
                    // Errors loading the archived copy propagate to the caller.
                    LoadFromFile(exportPath, instance, cache);
                    try
                    {
                        logger.Debug("Saving settings loaded from {0} to {1}", exportPath, path);
                        // The restored settings are written to a temporary file first and then
                        // moved over path. This keeps a partly written settings file from taking
                        // path's place.
                        string tempPath = Path.ChangeExtension(path, ".tmp");
                        using (var outputStream = Storage.CreateFile(tempPath))
                            SettingsSerializer.Serialize(instance, outputStream);
                        Storage.MoveFile(tempPath, path);
                        if (cache)
                        {
                            lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                            logger.Trace("Created settings file {0} with LastWriteTimeUtc {1}", path, lastWriteTimeUtc);
                        }
                    }
                    catch (Exception saveException)
                    {
                        // A failure to save the restored copy is only logged. The instance has
                        // already been loaded, so the caller still gets the settings.
                        logger.Warn(saveException, "Unable to create settings file {0}; {1}", path, saveException.Message);
                    }
                }
                else
                {
                    // Use the settings instance with all default properties
                    logger.Info(Resources.No_settings_file_found);
                    // Deserializing from an empty stream with both flags set leaves every property
                    // at its default value.
                    SettingsSerializer.Deserialize(instance, Stream.Null, true, true);
                    logger.Info(Resources.All_properties_have_been_reset);
                    if (cache)
                        lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                }
            }
        }

        /// <summary>
        /// Purpose is to factor out the try/finally after the file has been opened but keep the exception handling inside the caller's catch
        /// </summary>
        private static void LoadFromFile<T>(string path, T instance, bool cache = true) where T : class
        {
            logger.Trace("Loading settings file {0}", path);
            using (var inputStream = Storage.ReadUncachedFile(path))
            {
                SettingsSerializer.Deserialize(instance, inputStream);
            }
            // The time is recorded after a successful read. A failed deserialize leaves the
            // previous time in place.
            if (cache)
            {
                lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                logger.Trace("Loaded settings file {0} with LastWriteTimeUtc {1}", path, lastWriteTimeUtc);
            }
        }

        // convenience method to save instance to it's "normal" settings file path
        public static void Save<T>(T instance) where T : class
        {
            Save(instance, SettingsFilePath);
        }

        public static void Save<T>(T instance, string path) where T : class
        {
            // Writing to a temporary file and then calling GoLive keeps a failed serialize from
            // damaging the existing file at path.
            string tempPath = Path.ChangeExtension(path, ".tmp");
            using (var outputStream = Storage.CreateFile(tempPath))
                SettingsSerializer.Serialize(instance, outputStream);
            Storage.GoLive(tempPath, path);
            // A save always records the time, even for a path other than SettingsFilePath.
            lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
            logger.Trace("Saved settings file {0} with LastWriteTimeUtc {1}", path, lastWriteTimeUtc);
        }

        /// <summary>
        /// Convert instance to a Dictionary (not the type Properties) mapping property names keys to property values, skipping properties whose values are null.
        /// </summary>
        /// <typeparam name="T">Type of instance, usually a Settings type</typeparam>
        /// <param name="instance">Data model instance (e.g. a Settings type)</param>
        public static IDictionary<string, string> toDictionary<T>(T instance)
        {
            var result = new Dictionary<string, string>();
            foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(instance).Cast<PropertyDescriptor>())
            {
                object value = pd.GetValue(instance);
                // Properties that are null are left out, so the dictionary has no entry for them
                // rather than an empty string.
                if (null != value)
                    result[pd.Name] = value.ToString();
            }
            return result;
        }
    }
}
