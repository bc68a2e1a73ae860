/*
 * Holds the settings that both servers share, with defaults set by property initializers and by
 * the constructor. The constructor places the working folders under SettingsManager.SettingsFolder
 * and the web root under the application's base directory. Many values carry a DefaultValue
 * attribute equal to their initializer; the folder paths and the log colours carry none. Two
 * static members, which need no instance, read the live addresses of this machine's network
 * interfaces and cap the thread pool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Settings.Attributes;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Settings shared by both servers, stored in the Settings.xml of the settings folder. The server
    /// settings (SSSettings, ASSettings) derive from it; the folders default to sub folders of the
    /// settings folder.
    /// </summary>
    public class CommonSettings
    {
        public CommonSettings()
        {
            // The folders are derived once, when the object is built: for a settings folder
            // D:\Srv, the task queue defaults to D:\Srv\TaskQueue. A later change of
            // SettingsFolder does not move them, and a deserializer that builds the object with
            // this constructor replaces them with the stored values.
            string root = SettingsManager.SettingsFolder;
            TaskQueuePath = Path.Combine(root, "TaskQueue");
            CompletedTaskPath = Path.Combine(root, "CompletedTasks");
            EventQueuePath = Path.Combine(root, "EventQueue");
            SessionsPath = Path.Combine(root, "Sessions");
            ServerBackupPath = Path.Combine(root, "ServerBackup");
            UpdateSearchPath = Path.Combine(root, "Updates");
            SPUpdateSearchPath = Path.Combine(root, "SPUpdates");
            ArtifactsPath = Path.Combine(root, "Artifacts");
            AgentTempPath = Path.Combine(root, "AgentTemp");
            ScriptPath = Path.Combine(root, "Scripts");
            // Unlike the other folders, WwwRoot lies under AppContext.BaseDirectory, the folder
            // the application runs from, not under the settings folder.
            WwwRoot = Path.Combine(AppContext.BaseDirectory, "www");
        }

        /// <summary>
        /// Protected values (the server id and the admin password) are set by the server only while
        /// this is true; it is never stored.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public bool AllowProtectedSet { get; set; }

        /// <summary>
        /// Version, Edition and ServerGuid have no initializer, so they stay null until they are
        /// set or loaded.
        /// </summary>
        public Version Version { get; set; }

        public string Edition { get; set; }

        public string ServerGuid { get; set; }

        [Encrypted]
        public string AdminPass { get; set; }

        public string ServerCertFile { get; set; } = "Server.pfx";

        /// <summary>
        /// DefaultValue and the initializer must agree. XmlSerializer leaves out of the XML any
        /// member whose value equals its DefaultValue, so when the XML is read back, the
        /// initializer supplies that value; if the two differed, a stored 443 would come back as
        /// the initializer's value.
        /// </summary>
        [DefaultValue((ushort)443)]
        public ushort PublicPort { get; set; } = 443;

        [DefaultValue((ushort)0)]
        public ushort NonSecurePublicPort { get; set; }

        public List<string> PublicIp { get; set; } = new List<string> { "0.0.0.0" };

        [DefaultValue(60000)]
        public int ReceiveTimeout { get; set; } = 60000;

        [DefaultValue(120000)]
        public int IntraPlatformReceiveTimeout { get; set; } = 120000;

        [DefaultValue(120000)]
        public int IntraPlatformSendTimeout { get; set; } = 120000;

        public bool IntraPlatformSslOnly { get; set; }

        public bool SocketNagleEnabled { get; set; }

        /// <summary>
        /// This has no initializer, so it is 0 unless it is set or loaded.
        /// </summary>
        public int ThreadPoolMaxThreads { get; set; }

        /// <summary>Minutes a session context lives without being touched.</summary>
        [DefaultValue(20)]
        public int SessionContextTtl { get; set; } = 20;

        public string TaskQueuePath { get; set; }

        public string CompletedTaskPath { get; set; }

        public string EventQueuePath { get; set; }

        public string SessionsPath { get; set; }

        public string ServerBackupPath { get; set; }

        public string UpdateSearchPath { get; set; }

        public string SPUpdateSearchPath { get; set; }

        public string ArtifactsPath { get; set; }

        public string AgentTempPath { get; set; }

        public string ScriptPath { get; set; }

        public string WwwRoot { get; set; }

        [DefaultValue(30)]
        public int DaysToKeepLogFiles { get; set; } = 30;

        [DefaultValue(48)]
        public int HoursToKeepCompleteTasks { get; set; } = 48;

        [DefaultValue(60)]
        public int MinutesToKeepCompleteControllerTasks { get; set; } = 60;

        [DefaultValue(5)]
        public int MinuteToRunHourlyTasks { get; set; } = 5;

        /// <summary>How far in the future a backup date may lie, in minutes.</summary>
        [DefaultValue(1440)]
        public int MaximumBackupFutureDateDiscrepancy { get; set; } = 1440;

        [DefaultValue(true)]
        public bool AllowRemoteUpdates { get; set; } = true;

        public bool AllowOnlyJreBrandUpdates { get; set; }

        public string GooglePlayAppLocation { get; set; }

        public string IStoreAppLocation { get; set; }

        public string PlatformID { get; set; }

        public string InstrumentationKey { get; set; }

        public string CustomInstrumentationKey { get; set; }

        public string InstrumentationAuthApiKey { get; set; }

        [DefaultValue(true)]
        public bool InstrumentationEnabled { get; set; } = true;

        [DefaultValue(true)]
        public bool ClientInstrumentationEnabled { get; set; } = true;

        [DefaultValue(true)]
        public bool FilterVerboseDependencies { get; set; } = true;

        public bool FilterDiskMetrics { get; set; }

        // Log colours of the log viewer, by level and by job.
        public int TraceColor { get; set; } = 0x808080;
        public int DebugColor { get; set; } = 0x808080;
        public int InfoColor { get; set; } = 0x000000;
        public int WarnColor { get; set; } = 0xFF8000;
        public int ErrorColor { get; set; } = 0xFF0000;
        public int FatalColor { get; set; } = 0x800000;
        public int BackupColor { get; set; } = 0x008000;
        public int RestoreColor { get; set; } = 0x000080;
        public int MirrorColor { get; set; } = 0x800080;
        public int SearchColor { get; set; } = 0x008080;
        public int RpcColor { get; set; } = 0x404040;
        public int RollupColor { get; set; } = 0x804000;
        public int IntegrityColor { get; set; } = 0x408000;
        public int MoveColor { get; set; } = 0x004080;
        public int AccountMigrationColor { get; set; } = 0x400080;
        public int UpdateColor { get; set; } = 0x008040;
        public int ArchiveColor { get; set; } = 0x804080;
        public int ManageSmallFilesColor { get; set; } = 0x408080;
        public int BriefCaseColor { get; set; } = 0x808000;

        /// <summary>The addresses of this machine's network interfaces that are up.</summary>
        public static List<string> IPList =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                .Select(a => a.Address.ToString())
                .ToList();

        /// <summary>Caps the worker and completion threads of the thread pool.</summary>
        public static void SetMaxThreadPoolThreads(int value)
        {
            // ThreadPool.SetMaxThreads changes nothing and returns false when a maximum lies below
            // the current minimum, so each count is raised to at least its minimum. With value 8,
            // a worker minimum of 16 and an I/O minimum of 4, the worker maximum becomes 16 and
            // the completion maximum 8. A value of 0 sets both maximums to their minimums.
            ThreadPool.GetMinThreads(out int minWorker, out int minIo);
            ThreadPool.SetMaxThreads(Math.Max(value, minWorker), Math.Max(value, minIo));
        }
    }
}
