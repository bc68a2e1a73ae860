using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities.Logging;
using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Process-wide state shared by both servers. The server globals (SSGlobals, ASGlobals) derive from it
    /// and set <see cref="BaseSettings"/> once their own settings are loaded.
    /// </summary>
    public abstract class Globals
    {
        public const long OneMibibyte = 1024L * 1024L;
        public const long OneGibibyte = 1024L * OneMibibyte;

        /// <summary>Largest update or artifact file accepted for upload.</summary>
        public const long MaxUpdateFileSize = 2 * OneGibibyte;

        /// <summary>Joins a group name and an account name into one display name.</summary>
        public const string GroupAccountSeparator = "\\";

        /// <summary>Oldest and newest Gen1/Gen2 binary backup protocol spoken with backup clients.</summary>
        public const int MinProtocolVersion = 50;
        public const int MaxProtocolVersion = 60;

        /// <summary>Newest Gen3 protocol; Gen3 protocols start at 61.</summary>
        public const int MaxGen3ProtocolVersion = 72;

        /// <summary>Protocol version assumed for a client that reports none.</summary>
        public const int ClientProtocolVersion = MaxProtocolVersion;

        /// <summary>Generation assumed for a legacy (pre-Gen3) ESE client that reports none.</summary>
        public const int LegacyGenerationESE = 2;

        private static readonly AsyncLocal<CallContext> callContext = new AsyncLocal<CallContext>();

        /// <summary>Settings common to both servers; set by the server globals.</summary>
        public static CommonSettings BaseSettings { get; set; }

        /// <summary>The context of the call being served on this flow; created on first use.</summary>
        public static CallContext CallContext
        {
            get => callContext.Value ?? (callContext.Value = new CallContext());
            set => callContext.Value = value;
        }

        /// <summary>The context of the call being served on this flow, or null outside a call.</summary>
        public static CallContext ExistingCallContext => callContext.Value;

        /// <summary>The in-memory tail of the log, shown by the active log source.</summary>
        public static TailTarget MemLogger => TailTarget.Instance ?? (TailTarget.Instance = new TailTarget());

        public static readonly Version Version = (Assembly.GetEntryAssembly() ?? typeof(Globals).Assembly).GetName().Version;

        /// <summary>The version that last ran with the settings file, before this one.</summary>
        public static Version PreviousVersion { get; set; }

        public static readonly DateTime StartDate = DateTime.Now;

        public static X509Certificate2 ServerCertificate { get; set; }

        /// <summary>Key of the password that a certificate's file name carries.</summary>
        public static string CertPassKey { get; set; }

        /// <summary>Secret that signs the server's own JSON web tokens.</summary>
        public static string ServerSecret { get; set; }

        public static string SettingsFolder => SettingsManager.SettingsFolder;

        public static string BaseDirectory => AppContext.BaseDirectory;

        /// <summary>The host name this server is reached by, as last seen in a request.</summary>
        public static string Host { get; set; } = Environment.MachineName;

        /// <summary>Short URL paths that stand for longer ones.</summary>
        public static readonly Dictionary<string, string> UrlAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool AllowBackups { get; set; } = true;

        public static string NoBackupReason { get; set; }

        public static ISPTaskManager TaskManager { get; set; }

        public static readonly CultureInfo ThreadCulture = CultureInfo.InvariantCulture;

        public static StartupMode StartupMode { get; set; }

        public static string PlatformDescription => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        public static string CertificateDetails => ServerCertificate == null ? string.Empty : ServerCertificate.Subject + ", " + ServerCertificate.Thumbprint + ", " + ServerCertificate.NotAfter.ToString("s");
    }
}
