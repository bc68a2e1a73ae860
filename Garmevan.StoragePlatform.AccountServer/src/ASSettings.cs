using System;
using System.ComponentModel;
using System.IO;

using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Updates;
using Garmevan.StoragePlatform.Common;

using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Settings.Attributes;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Settings of the account server, stored in the Settings.xml of its settings folder
    /// (SettingsManager.Load&lt;ASSettings&gt;). The shared settings come from CommonSettings; the databases are named
    /// by the connection strings of the configuration (DBManager).
    /// </summary>
    public class ASSettings : CommonSettings
    {
        /// <summary>Creates the settings with their defaults.</summary>
        public ASSettings()
        {
            DataRoot = Path.Combine(SettingsManager.SettingsFolder, "Data");
            DeployFolder = Path.Combine(AppContext.BaseDirectory, "Deploy");
            ReportServerUri = new Uri("https://localhost:" + PublicPort + "/");
        }

        #region Activation and licence server

        /// <summary>The activation key; without it the server opens no listeners.</summary>
        public string ActivationKey { get; set; }

        /// <summary>The server is a slave account server.</summary>
        public bool IsSlave { get; set; }

        /// <summary>Find the proxy to the licence server automatically.</summary>
        public bool LicenceProxyAuto { get; set; }

        /// <summary>Address of the proxy to the licence server.</summary>
        public string LicenceProxyIP { get; set; }

        /// <summary>Port of the proxy to the licence server (0: none).</summary>
        public int LicenceProxyPort { get; set; }

        /// <summary>User name at the proxy to the licence server.</summary>
        public string LicenceProxyUserName { get; set; }

        /// <summary>Password at the proxy to the licence server.</summary>
        [Encrypted]
        public string LicenceProxyPassword { get; set; }

        /// <summary>Client updates are taken from the update server.</summary>
        public bool GetLatestClientUpdatesFromUS { get; set; }

        /// <summary>The certificate revocation list is updated from the licence server.</summary>
        public bool UpdateCRLFromLS { get; set; }

        /// <summary>Certificates are checked against the revocation list.</summary>
        public bool UseCRL { get; set; }

        /// <summary>URL of the licence server's activation service (check-in, recovery location, revocation list).</summary>
        public string LicenceServerUrl { get; set; } = "https://licensing.example/ActivationService.ashx";

        #endregion

        #region Listeners and API

        /// <summary>The public listeners bind to the local addresses only.</summary>
        public bool BindLocal { get; set; }

        /// <summary>Address of the report server (its own listener when its port is not the public port).</summary>
        public Uri ReportServerUri { get; set; }

        /// <summary>Error responses carry the exception's message.</summary>
        public bool HttpExposeErrorDetails { get; set; }

        /// <summary>Rows per page of the XML-RPC lists.</summary>
        [DefaultValue(100)]
        public int XmlRpcPageSize { get; set; } = 100;

        /// <summary>Rows per page of the OData feeds.</summary>
        [DefaultValue(100)]
        public int ODataPageSize { get; set; } = 100;

        /// <summary>Minutes a report may run.</summary>
        [DefaultValue(10)]
        public int MaxReportRunTimeMinute { get; set; } = 10;

        /// <summary>Seconds a web API query may run.</summary>
        [DefaultValue(60)]
        public int MaxWebAPIRunTimeSeconds { get; set; } = 60;

        /// <summary>Seconds above which a web API query is logged as information.</summary>
        [DefaultValue(10)]
        public int WebApiQueryLogThreshold { get; set; } = 10;

        /// <summary>Minutes a rolling session lives.</summary>
        [DefaultValue(20)]
        public int RollingSessionTtl { get; set; } = 20;

        /// <summary>Whether requests may be passed on to backup clients.</summary>
        public RemoteManagementMode RemoteManagement { get; set; }

        /// <summary>URL of the search portal.</summary>
        public string SearchPortalUrl { get; set; }

        /// <summary>Search sessions are opened on the mirror server.</summary>
        public bool SearchFromMirror { get; set; }

        /// <summary>Base URL of the identity server that issues the search portal's tokens; unset, search portal sessions are refused.</summary>
        public string IdentityServerUrl { get; set; }

        /// <summary>Client id of the account server at the identity server.</summary>
        public string IdentityServerClientId { get; set; }

        /// <summary>Client secret of the account server at the identity server.</summary>
        [Encrypted]
        public string IdentityServerClientSecret { get; set; }

        /// <summary>URL the analytics data of the agents is posted to; unset, the data is refused (503).</summary>
        public string DataAnalyticsUrl { get; set; }

        #endregion

        #region One-time passcodes and signup

        /// <summary>Seconds a signup passcode is valid.</summary>
        [DefaultValue(900)]
        public int SignupOtpTtl { get; set; } = 900;

        /// <summary>Seconds a reset password passcode is valid.</summary>
        [DefaultValue(900)]
        public int ResetPasswordOtpTtl { get; set; } = 900;

        /// <summary>Least milliseconds an answer to a passcode request is delayed.</summary>
        [DefaultValue(500)]
        public int MinimumOtpDelay { get; set; } = 500;

        /// <summary>Most milliseconds an answer to a passcode request is delayed.</summary>
        [DefaultValue(2000)]
        public int MaximumOtpDelay { get; set; } = 2000;

        /// <summary>Secret that signs and checks the server's own tokens (the groups' signup tokens); made on the first start.</summary>
        [Encrypted]
        public string ServerSecret { get; set; }

        #endregion

        #region Groups, accounts and clients

        /// <summary>New groups inherit the licences of their parent.</summary>
        public bool NewGroupInheritLicences { get; set; }

        /// <summary>New groups inherit the features of their parent.</summary>
        public bool NewGroupInheritFeatures { get; set; }

        /// <summary>Backup clients update automatically when their group leaves it to the server.</summary>
        public bool AutoUpdateBackupClient { get; set; }

        /// <summary>Accounts may delete themselves.</summary>
        public bool AllowAccountSelfDelete { get; set; }

        /// <summary>Backup clients may work while the account server is offline.</summary>
        public bool AllowOfflineAS { get; set; }

        /// <summary>Backup clients may work while their storage server is offline.</summary>
        public bool AllowOfflineSS { get; set; }

        /// <summary>Restores report an analysis.</summary>
        public bool UseRestoreAnalysis { get; set; }

        /// <summary>URL used by clients in advertising screens.</summary>
        public string AdvertURL { get; set; }

        /// <summary>Working alerts message displayed on clients.</summary>
        public string GroupMessage { get; set; }

        /// <summary>Source of agent artifacts in place of the default one.</summary>
        public string CustomArtifactSourceUrl { get; set; }

        /// <summary>Folder of the deployment files (installers).</summary>
        public string DeployFolder { get; set; }

        /// <summary>The console installer may be downloaded.</summary>
        public bool DownloadConsoleInstaller { get; set; }

        #endregion

        #region Data, retention and notifications

        /// <summary>Folder of the server's data.</summary>
        public string DataRoot { get; set; }

        /// <summary>GUID of the storage server that the database is backed up to.</summary>
        public string DbBackupServerGuid { get; set; }

        /// <summary>Storage server to take into the servers on the next start: guid@ip:port (configuration wizard).</summary>
        public string StorageServerToAdd { get; set; }

        /// <summary>Retention is enforced.</summary>
        public bool EnforceRetention { get; set; }

        /// <summary>Days that trace rows are kept.</summary>
        [DefaultValue(90)]
        public int RetentionDays { get; set; } = 90;

        /// <summary>Sender of notifications.</summary>
        public string NotifyFromAddress { get; set; }

        /// <summary>Recipient of notifications.</summary>
        public string NotifyToAddress { get; set; }

        /// <summary>SMTP server settings.</summary>
        public string SMTPSettings { get; set; }

        #endregion

        #region Platform updates

        /// <summary>Platform updates are looked for.</summary>
        public bool PlatformUpdateEnabled { get; set; }

        /// <summary>What is done with a platform update that is found.</summary>
        public UpdateAction PlatformUpdateAction { get; set; }

        /// <summary>The release tier of the platform updates.</summary>
        [DefaultValue(UpdateReleaseType.Production)]
        public UpdateReleaseType PlatformUpdateReleaseType { get; set; } = UpdateReleaseType.Production;

        #endregion
    }
}
