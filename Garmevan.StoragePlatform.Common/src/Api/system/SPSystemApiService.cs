using global::System;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.IO;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.Common.Api.System
{
    /// <summary>
    /// The system API of a server (/api/system): its settings, resources, server updates and .NET
    /// versions. Each server extends it with its own calls.
    /// </summary>
    public class SPSystemApiService : ISPSystemApiService
    {
        private readonly Lazy<ISPServerManager> spServerManager;
        private readonly Lazy<IDotNetVersionsHelper> dotNetVersionsHelper;

        public SPSystemApiService(Lazy<ISPServerManager> spServerManager, ISPSettingsHelper settingsHelper, ISPUpdateHelper spUpdateHelper, ISPTelemetryHelper telemetryHelper, Lazy<IDotNetVersionsHelper> dotNetVersionsHelper)
        {
            this.spServerManager = spServerManager;
            SettingsHelper = settingsHelper;
            SpUpdateHelper = spUpdateHelper;
            TelemetryHelper = telemetryHelper;
            this.dotNetVersionsHelper = dotNetVersionsHelper;
        }

        protected ISPServerManager SPServerManager => spServerManager.Value;
        protected ISPSettingsHelper SettingsHelper { get; }
        protected ISPUpdateHelper SpUpdateHelper { get; }
        protected ISPTelemetryHelper TelemetryHelper { get; }

        private static CommonSettings Settings => Globals.BaseSettings;

        /// <summary>The settings as the settings file holds them.</summary>
        public Stream GetSettings()
        {
            var stream = new MemoryStream();
            SettingsSerializer.Serialize(Settings, stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>One setting as text; null for an unknown name.</summary>
        public string GetSetting(string name)
        {
            PropertyDescriptor property = FindSetting(name);
            return property?.Converter.ConvertToInvariantString(property.GetValue(Settings));
        }

        public void SetSetting(string name, string value)
        {
            Apply(name, value);
            SettingsHelper.SaveSettings(true);
        }

        public void SetSettings(IDictionary<string, string> queryParameters)
        {
            foreach (var pair in queryParameters)
            {
                Apply(pair.Key, pair.Value);
            }

            SettingsHelper.SaveSettings(true);
        }

        /// <summary>Sets the settings that an XML fragment of the settings file holds.</summary>
        public void SetSettings(string xmlFragment)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlFragment)))
            {
                SettingsSerializer.Deserialize(Settings, stream, false);
            }

            SettingsHelper.SaveSettings(true);
        }

        private static PropertyDescriptor FindSetting(string name)
        {
            return TypeDescriptor.GetProperties(Settings).Cast<PropertyDescriptor>()
                .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !p.IsReadOnly);
        }

        private static void Apply(string name, string value)
        {
            PropertyDescriptor property = FindSetting(name) ?? throw new ArgumentException("Unknown setting " + name, nameof(name));
            property.SetValue(Settings, property.Converter.ConvertFromInvariantString(value));
        }

        public Resources GetResources()
        {
            return TelemetryHelper.GetResourceTelemetry();
        }

        /// <summary>The resources as name=value lines.</summary>
        public string GetResourcesBare()
        {
            object resources = GetResources();
            var text = new StringBuilder();
            foreach (FieldInfo field in typeof(Resources).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                text.Append(field.Name).Append('=').Append(field.GetValue(resources)).AppendLine();
            }

            return text.ToString();
        }

        /// <summary>Runs the call that the request's path names (see <see cref="CallMethod"/>).</summary>
        public string Invoke(CallContext callContext)
        {
            string[] levels = callContext.Request.RequestLevels;
            string method = levels.Length > 1 ? levels[1] : null;
            if (string.IsNullOrEmpty(method))
            {
                return string.Join(Environment.NewLine, GetMethods());
            }

            CallMethod(method);
            return method + " done";
        }

        /// <summary>The server updates in the update folder.</summary>
        public List<string> Update()
        {
            return SpUpdateHelper.GetUpdateFiles();
        }

        /// <summary>Installs a server update from the update folder.</summary>
        public string Update(string fileName)
        {
            return SpUpdateHelper.Update(fileName) ? "Installing update " + fileName : "Update " + fileName + " failed";
        }

        /// <summary>Runs a full garbage collection and tells the memory in use before and after.</summary>
        public string Gc()
        {
            long before = GC.GetTotalMemory(false);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            long after = GC.GetTotalMemory(true);
            return $"Memory in use: {before / Globals.OneMibibyte} MiB before, {after / Globals.OneMibibyte} MiB after";
        }

        /// <summary>The calls of this API that take no value (the ones <see cref="CallMethod"/> runs).</summary>
        public IEnumerable<string> GetMethods()
        {
            return typeof(ISPSystemApiService).GetMethods()
                .Where(m => m.GetParameters().Length == 0 && m.GetCustomAttribute<WebGetAttribute>() == null && m.ReturnType == typeof(string))
                .Select(m => m.Name);
        }

        /// <summary>Runs a call of <see cref="GetMethods"/> by its name.</summary>
        public void CallMethod(string method)
        {
            if (!GetMethods().Contains(method, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown method " + method, nameof(method));
            }

            typeof(ISPSystemApiService).GetMethods()
                .First(m => m.Name.Equals(method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0)
                .Invoke(this, null);
        }

        /// <summary>Stores a server update in the update folder.</summary>
        public void SaveUpdate(CallContext callContext, string fileName, Stream inputStream)
        {
            SpUpdateHelper.SaveUpdate(fileName, inputStream, null);
        }

        public List<DotNetVersion> GetDotNetVersions()
        {
            return dotNetVersionsHelper.Value.GetDotNetVersions();
        }
    }
}
