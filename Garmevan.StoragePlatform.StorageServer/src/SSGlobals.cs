using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.StorageServer.Structs;
using NLog;
using NLog.Config;
using NLog.Targets;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using static Garmevan.StoragePlatform.StorageServer.Properties.Resources;
#pragma warning disable CA1810 // Initialize reference type static fields inline, disabled for static constructors

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Global state for the storage server; all static fields are filled once by the static
    /// constructor on first use of the class.
    /// </summary>
    public abstract class SSGlobals : Globals
    {
        /// <summary>Gets the data key cache used for globally storing unlocked encryption keys</summary>
        /// <remarks>Cache is shared with backup helpers</remarks>
        public static SecureCache<string> DataKeyCache => DataKeyManager.DataKeyCache;

        /// <summary>Stores unlocked data keys, used by backup helpers</summary>
        public static readonly SSDataKeyManager DataKeyManager;

        /// <summary>Minumum file size (in bytes) of a temporary transfer file written to disk</summary>
        /// <remarks>This is to assist with resuming interrupted backups</remarks>
        public static readonly long MinResumeSize;

        /// <summary>Storage Server settings</summary>
        public static readonly SSSettings Settings;

        static SSGlobals()
        {
            // Backups are refused with this reason until startup clears it.
            NoBackupReason = "Server starting";

            // This calls the factory during static initialization, so the account manager it
            // creates must not touch Settings, which is still unset at this point.
            DataKeyManager = new SSDataKeyManager(SSFactory.Instance.CreateAccountManager());
            MinResumeSize = AppDotConfig.GetAppSetting("MinResumeSize", 10240L);

            Settings = SettingsManager.Load<SSSettings>();

            // Settings with no stored version are treated like those from that version or earlier.
            if (Settings.Version == null || Settings.Version <= new Version("8.15.728.12252"))
            {
                // v714 (8.15.728.12252) and earlier may have stored chunks in the global chunk store
                Settings.GlobalStorageMayContainPatches = true;
            }

            // The stored version is kept as the previous version before being overwritten with the
            // running one, so upgrade logic can compare the two.
            PreviousVersion = Settings.Version;

            Settings.Version = Version;

            BaseSettings = Settings;

            // Since v678 last admin password will be restored during InitializeSettings()
            Settings.AllowProtectedSet = false;

            // An unset time would make every event older than the retention period and cause all
            // events to be dropped, so it starts from now.
            if (Settings.CallbackChannelLastActivity == DateTime.MinValue)
            {
                Settings.CallbackChannelLastActivity = DateTime.UtcNow;
            }
        } // static constructor

        /// <summary>Set false when backup data should not be mirrored</summary>
        public static bool MustMirrorServerBackupFiles
        {
            // Mirroring of server backup files happens only when the mirror user is admin,
            // whatever value was last set.
            get => mustMirrorServerBackupFiles && Comparison.SameText(Settings.MirrorUser, "admin");
            set => mustMirrorServerBackupFiles = value;
        }

        private static bool mustMirrorServerBackupFiles = true;

        public static bool IsMirrorActive { get; set; }

        public static bool IsRollupActive { get; set; }

        public static bool IsRollupCheckRequired { get; set; }

        public static int? MirrorServerClientProtocolVersion { get; set; }

        public static int? MirrorServerClientProtocolVersionGen3 { get; set; }

        public static readonly DataFileIO DataFileIOStats = new DataFileIO();

        public static void CreateSettings() => SettingsManager.Save(Settings);

        /// <summary>
        /// Gets an instance of a proxy class for communicating with the mirror server.
        /// </summary>
        /// <typeparam name="T">The type of proxy required.</typeparam>
        /// <returns>A proxy object implemented conforming to type T (or null if no mirroring is responsible).</returns>
        /// <remarks>Use secure=false for non-sensitive communication like KeepAlive() and KeepAliveResume() - improves performance</remarks>
        public static T GetMirrorProxy<T>() where T : class
        {
            if (!Settings.MirroringEnabled)
                return null;

            return GetMirrorProxyEvenIfDisabled<T>();
        }

        /// <summary>
        /// Gets an instance of a proxy class for communicating with the mirror server.
        /// </summary>
        /// <typeparam name="T">The type of proxy required.</typeparam>
        /// <returns>A proxy object implemented conforming to type T (or null if no mirroring is responsible).</returns>
        /// <remarks>Use secure=false for non-sensitive communication like KeepAlive() and KeepAliveResume() - improves performance</remarks>
        public static T GetMirrorProxy<T>(bool secure) where T : class
        {
            if (!Settings.MirroringEnabled)
                return null;

            return GetMirrorProxyEvenIfDisabled<T>(secure);
        }

        /// <summary>
        /// Gets an instance of a proxy class for communicating with the mirror server, without regard to whether mirroring 
        /// is currently enabled.
        /// </summary>
        /// <typeparam name="T">The type of proxy required.</typeparam>
        /// <param name="secure">If false, enables performance improvements, used for non-sensitive communication</param>
        /// <returns>A proxy object implemented conforming to type T (or null if no mirroring is responsible).</returns>
        /// <remarks>Use secure=false for non-sensitive communication like KeepAlive() and KeepAliveResume() - improves performance</remarks>
        internal static T GetMirrorProxyEvenIfDisabled<T>(bool secure = true) where T : class
        {
            // Both address and user are required; otherwise null is returned and callers must
            // handle it.
            if (Settings.MirrorIPAndPort.IsNullOrEmpty() || Settings.MirrorUser.IsNullOrEmpty())
                return null;

            // The admin mirror user signs in with the local admin password; a secure connection is
            // used when one is requested or when the settings demand SSL only.
            return SPProxyFactory.Instance.GetProxy<T>(Settings.MirrorIPAndPort, Settings.MirrorUser, Comparison.SameText(Settings.MirrorUser, "admin") ? BaseSettings.AdminPass : Settings.MirrorPassword, secure || Settings.IntraPlatformSslOnly);
        }

        /// <summary>
        /// Gets the supported protocol versions as name-value lines joined into a single line
        /// </summary>
        public static string GetSupportedVersions() =>
            new Dictionary<string, Version>
            {
                { "ServerVersion", Version },
                { "ClientProtocol", new Version(MaxProtocolVersion, 0) },
                { "ClientProtocolGen3", new Version(MaxGen3ProtocolVersion, 0) },
                { "DataIndex", new Version(DataIndex.MAX_INDEX_VERSION, 0) },
                { "ClientIndex", new Version(Index.MAX_CLIENT_INDEX_VERSION, 0) },
                { "BackupLayout", new Version(BackupLayout.MAX_BACKUP_LAYOUT_VERSION, 0) },
                { "ChunkedCompression", new Version(ChunkedDecompressionStreamGen3.MaxChunkedCompressionVersion, 0) },
                { "MoveProtocol", new Version(2, 0) },
            }.ToNameValueLines().ToSingleLine();
    }
}
