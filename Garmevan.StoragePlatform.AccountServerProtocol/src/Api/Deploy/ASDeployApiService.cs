/*
 * Builds, finds and prepares client installer packages that are served from the wwwroot deploy
 * folder. BuildMsi turns an edition, a platform and a settings dictionary into a Deployment
 * object. When credentials are supplied, it also writes an encrypted connection.properties file
 * into a temporary folder. It then hands these to Build, which saves the settings as XML and runs
 * the external DeploymentCmd.exe. Build output goes to a .tmp name and is moved into place only
 * after Build returns. GetInstaller finds existing packages by name pattern, and for MSI templates
 * it may build a newer one. CreateAccount registers an account first and stores its GUID in the
 * settings, where BuildMsi uses it to name the package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Garmevan.ClientDeployment;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.Utils;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Deploy
{
    /// <summary>
    /// The plugin, group, client-request and backup-account helpers are wrapped in Lazy, so they
    /// are resolved only when CreateAccount first uses them; no other method here touches them.
    /// </summary>
    public class ASDeployApiService:IDeployService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly Lazy<IPluginManager> _pluginManager;
        private readonly Lazy<IGroupManager> _groupManager;
        private readonly Lazy<IClientRequestHelper> _clientRequestHelper;
        private readonly Lazy<IBackupAccountHelper> _backupAccountHelper;

        private ILegacyMapper LegacyMapper { get; }
        private IClientUpdateHelper ClientUpdateHelper { get; }
        private IPluginManager PluginManager => _pluginManager.Value;
        private IGroupManager GroupManager => _groupManager.Value;
        private IClientRequestHelper ClientRequestHelper => _clientRequestHelper.Value;
        private IBackupAccountHelper BackupAccountHelper => _backupAccountHelper.Value;
        private IASConcurrentHelper ASConcurrentHelper { get; }

        public ASDeployApiService(ILegacyMapper legacyMapper, IClientUpdateHelper clientUpdateHelper,
            Lazy<IPluginManager> pluginManager, Lazy<IGroupManager> groupManager,
            Lazy<IClientRequestHelper> clientRequestHelper, Lazy<IBackupAccountHelper> backupAccountHelper,
            IASConcurrentHelper asConcurrentHelper)
        {
            LegacyMapper = legacyMapper;
            ClientUpdateHelper = clientUpdateHelper;
            _pluginManager = pluginManager;
            _groupManager = groupManager;
            _clientRequestHelper = clientRequestHelper;
            _backupAccountHelper = backupAccountHelper;
            ASConcurrentHelper = asConcurrentHelper;
        }

        /// <summary>
        /// Returns only the MSI file name, relative to wwwroot/deploy, and callers build the URL
        /// from it. Edition "SE" maps to Standard, "ESE" to Enterprise and anything else to Lite.
        /// Platform "64" gives x64 and any other value gives x86. A null deploymentSettings is
        /// replaced by a fresh Deployment(true). The settings dictionary is applied after Edition
        /// and OSPlatform are assigned.
        /// </summary>
        public string BuildMsi(CallContext callContext, string edition, string platform,
            Dictionary<string, string> settings, Deployment deploymentSettings = null)
        {
            var binFolder = ASGlobals.Settings.DeployFolder;

            // Checked before any folder is created, so a missing build tool fails at once and
            // leaves no temporary files behind.
            if (!File.Exists(Formatting.CombinePath(binFolder, "DeploymentCmd.exe")))
                throw new ApplicationException("Deployment binary files not available, you have to configure the DeployFolder setting and point it to the Console\\Deploy folder.");

            if (deploymentSettings == null)
                deploymentSettings = new Deployment(true);

            deploymentSettings.Edition = Comparison.SameText(edition, "SE")
                ? ClientEdition.Standard
                : Comparison.SameText(edition, "ESE")
                    ? ClientEdition.Enterprise
                    : ClientEdition.Lite;
            deploymentSettings.OSPlatform = platform == "64" ? Platform.x64 : Platform.x86;
            Reflection.SetPublicProperties(deploymentSettings, settings);

            // The name server is filled in only when it is empty and the package will join a group
            // or create accounts. With a request host such as "hostA" it becomes "hostA:443";
            // without a call context or host it falls back to Globals.Host.
            if (deploymentSettings.NameServerIP.IsNullOrEmpty())
                if (!deploymentSettings.AccountGroupName.IsNullOrEmpty() || !deploymentSettings.AccountCreateKey.IsNullOrEmpty())
                    deploymentSettings.NameServerIP = callContext == null || callContext.Request.Host.IsNullOrEmpty()
                        ? Globals.Host
                        : callContext.Request.Host + ":443"; // Use originating (Console) hostname for ESE deploy

            // Group admins are restricted to their own collection: a non-empty requested group
            // name must start with the admin group's name, ignoring case. For example, admin group
            // "Sales" allows "Sales/East" but rejects "Support". An empty group name skips this
            // check.
            if (callContext != null && callContext.AdminBackupGroup.HasValue && callContext.GroupAdmin)
            {
                var groupName = LegacyMapper.GetGroupName(callContext.AdminBackupGroup.Value);
                if (!deploymentSettings.AccountGroupName.IsNullOrEmpty() && !deploymentSettings.AccountGroupName.StartsWith(groupName, StringComparison.OrdinalIgnoreCase))
                {
                    var error = "User may only build deployments for groups under the {0} collection".FormatWith(groupName);
                    _logger.Info(error);
                    throw new ApplicationException(error);
                }
            }

            var updates = ASGlobals.Settings.UpdateSearchPath;

            var resultFolder = Formatting.CombinePaths(Globals.SettingsFolder, "wwwroot", "deploy");
            // A fresh GUID is the default name; an accountguid setting replaces it, so the package
            // name matches the account.
            var resultFileName = Guid.NewGuid() + ".msi";
            if (settings.ContainsKey("accountguid"))
                resultFileName = settings["accountguid"] + ".msi";
            // Guards the caller-supplied accountguid: a value that resolves outside
            // wwwroot/deploy, such as one containing "..\", is rejected before any file is
            // written.
            if (!IsInsideFolder(resultFolder, Formatting.CombinePath(resultFolder, resultFileName)))
                throw new ApplicationException("Invalid account GUID");
            Directory.CreateDirectory(resultFolder);


            // The same containment rule applies to the temporary folder, which is also named from
            // accountguid when present.
            var tempFolder = Formatting.CombinePath(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (settings.ContainsKey("accountguid"))
                tempFolder = Formatting.CombinePath(Path.GetTempPath(), settings["accountguid"]);
            if (!IsInsideFolder(Path.GetTempPath(), tempFolder))
                throw new ApplicationException("Invalid account GUID");
            Directory.CreateDirectory(tempFolder);


            // A pre-registered connection file is produced only when all four account entries are
            // present. Otherwise, account creation in the client is enabled exactly when a create
            // key is set.
            if (settings.ContainsKey("accountgroupname") && settings.ContainsKey("accountname") && settings.ContainsKey("key") && settings.ContainsKey("password"))
            {
                // These key/value pairs become connection.properties. Colons in the server address
                // are escaped, so "hostA:443" is written as "hostA\:443".
                var connectionProperties = new Dictionary<string, string>
                                           {
                                               {"userstatus", "registered"},
                                               {"SSL_SERVER", deploymentSettings.NameServerIP.Replace(":", "\\:")}, // Legacy, the BR cmd line deployment writes it
                                               {"offlineInfo", ""},
                                               {"CREATE_KEY", ""},
                                               {"dial", ""},
                                               {"AllowOfflineAS", "False"},
                                               {"suser", settings["accountname"]},
                                               {"AccountGUID", ""},
                                               {"displayadvert", "off"},
                                               {"GROUP_NAME", settings["AccountGroupName"]},
                                               {"skey", settings["key"]},
                                               {"spass", settings["password"]},
                                               {"lan", "on"}
                                           };
                if (settings.ContainsKey("accountguid"))
                    connectionProperties["AccountGUID"] = settings["accountguid"];

                // The lines are joined into one string, UTF-8 encoded and encrypted with Blowfish
                // in ECB mode under this fixed key. Any client reading the file must use the same
                // key and mode.
                var encryptKey = Conversion.ToUtf8("<connection-properties-key>");
                var encryptedData = Conversion.ToUtf8(connectionProperties.ToNameValueLines().ToSingleLine()).EncryptWithBlowfish(encryptKey, CipherMode.ECB);
                File.WriteAllBytes(Formatting.CombinePath(tempFolder, "connection.properties"), encryptedData);
                // The encrypted file is listed in ExtraFiles, so it is part of the settings that
                // Build saves to Settings.xml.
                deploymentSettings.ExtraFiles = new[] { Formatting.CombinePath(tempFolder, "connection.properties") };
            }
            else
                deploymentSettings.AllowAccountCreation = !deploymentSettings.AccountCreateKey.IsNullOrEmpty();
            // The temporary folder is removed whether or not the build succeeds. A failed delete
            // is only logged, so it cannot hide an exception thrown by Build.
            try
            {
                Build(deploymentSettings, tempFolder, binFolder, updates, Formatting.CombinePath(resultFolder, resultFileName) + ".tmp");
            }
            finally
            {
                try
                {
                    Directory.Delete(tempFolder, true);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Error removing temporary deployment folder: " + ex.Message);
                }
            }

            // The output is renamed from .tmp to the final name only after Build returns without
            // throwing, so a failed build never appears under the served name.
            Renvinex.Utilities.Storage.MoveFile(Formatting.CombinePath(resultFolder, resultFileName) + ".tmp", Formatting.CombinePath(resultFolder, resultFileName));
            return resultFileName;
        }

        /// <summary>
        /// Returns true only when path resolves strictly below baseFolder, ignoring case. The base
        /// gets exactly one trailing separator, so a sibling such as "deploy2" does not match base
        /// "deploy". The length test rejects the base folder itself.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// Saves the settings to Settings.xml in tempFolder and runs DeploymentCmd.exe from
        /// binFolder with input, updates, output and temp arguments. It blocks until the process
        /// exits and throws on a non-zero exit code. Creating the folder here lets GetInstaller
        /// pass a path that does not exist yet.
        /// </summary>
        private void Build(Deployment deploymentSettings, string tempFolder, string binFolder,
            string clientUpdatesFolder, string outputFile)
        {
            Directory.CreateDirectory(tempFolder);

            var settingsFile = Formatting.CombinePath(tempFolder, "Settings.xml");
            ObjectXMLSerializer<Deployment>.Save(deploymentSettings, settingsFile);

            // Every argument is wrapped in double quotes, so quotes inside a path are removed to
            // keep each path one argument; null passes through as null.
            string StripQuotes(string value) => value?.Replace("\"", string.Empty);

            var builder = new Process();
            builder.StartInfo.WorkingDirectory = binFolder;
            builder.StartInfo.FileName = Formatting.CombinePath(binFolder, "DeploymentCmd.exe");
            builder.StartInfo.Arguments = "input=\"{0}\" updates=\"{1}\" output=\"{2}\" temp=\"{3}\"".FormatWith(StripQuotes(settingsFile),
                StripQuotes(clientUpdatesFolder), StripQuotes(outputFile), StripQuotes(tempFolder));
            builder.StartInfo.UseShellExecute = false;
            // Output is redirected and each non-null line is logged. BeginOutputReadLine must
            // follow Start, and reading asynchronously keeps the child from stalling on a full
            // output pipe while WaitForExit waits.
            builder.StartInfo.RedirectStandardOutput = true;
            builder.StartInfo.CreateNoWindow = true;
            builder.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                builder.OutputDataReceived += (sender, args) =>
                {
                    if (args.Data != null) _logger.Info(args.Data);
                };
                _logger.Info("Building custom MSI deployment in " + tempFolder);

                builder.Start();
                builder.BeginOutputReadLine();

                builder.WaitForExit();
                if (builder.ExitCode != 0)
                {
                    _logger.Info("MSI build ");
                    throw new ApplicationException("Build failed");
                }
            }
            finally
            {
                // Close releases the process resources even when the build throws.
                builder.Close();
            }
        }

        /// <summary>
        /// Searches wwwroot/deploy, or its brandId subfolder, for the pattern
        /// *edition*platform.format; for example, "deb", "DL" and "i386" give "*DL*i386.deb". It
        /// returns the first match with the wwwroot prefix removed, so the result begins with a
        /// separator, or null when nothing matches. Directory.GetFiles throws if the folder does
        /// not exist.
        /// </summary>
        public string GetInstaller(string format, string edition, string platform, string brandId = null)
        {
            var postfix = "*" + edition + "*" + platform + "." + format;

            var wwwRoot = Formatting.CombinePaths(Globals.SettingsFolder, "wwwroot");
            var folder = Formatting.CombinePath(wwwRoot, "deploy");
            if (!brandId.IsNullOrEmpty())
                folder = Formatting.CombinePath(folder, brandId);
            var fileName = Directory.GetFiles(folder, postfix);
            if (fileName.Length == 0)
                return null;
            return fileName[0].Substring(wwwRoot.Length);
        }

        /// <summary>
        /// Resolves a template name containing {version} to a bare file name in wwwroot/deploy, or
        /// null. A name without {version} is returned as-is when that file exists. Otherwise,
        /// {version} becomes the template version, or * when it is null, for the search. The
        /// highest parsable version not above the group's maximum client version is chosen.
        /// </summary>
        public string GetInstaller(dtoDeploymentTemplate template)
        {
            var folder = Formatting.CombinePaths(Globals.SettingsFolder, "wwwroot", "deploy");
            if (!Directory.Exists(folder))
                return null;

            var filenameTemplate = template.template;
            if (!filenameTemplate.Contains("{version}"))
            {
                if (Renvinex.Utilities.Storage.FileSystem.FileExists(Formatting.CombinePath(folder, filenameTemplate)))
                    return filenameTemplate;
            }
            var postfix = filenameTemplate.Replace("{version}", template.version ?? "*");

            var fileNames = Directory.GetFiles(folder, postfix);
            // The template becomes a regex with a named version group. The other characters are
            // used unescaped, so a "." in the name matches any character. A template without
            // {version} has no such group, so no existing file is found through it.
            var regex = new System.Text.RegularExpressions.Regex(filenameTemplate.Replace("{version}", @"(?<version>.+)"));


            var foundFileNames = new List<KeyValuePair<Version, string>>();
            // The group's maximum client version caps the choice. If it does not parse, the global
            // maximum is tried, and if that also fails, maxGroupVersion stays null and no cap
            // applies.
            Version.TryParse(ClientUpdateHelper.GetClientMaxVersion(LegacyMapper.GetGroupId(template.group)), out var maxGroupVersion);
            if (maxGroupVersion == null) // If no group specified, play it safe and blank the version so that the latest, not necessarily compatible version is selected.
                Version.TryParse(ClientUpdateHelper.GetClientMaxVersion(null), out maxGroupVersion);

            foreach (var file in fileNames)
            {
                var match = regex.Match(file);
                var group = match.Groups["version"];
                if (group.Success && !group.Value.IsNullOrEmpty() && Version.TryParse(group.Value, out var foundVersion))
                    if (maxGroupVersion == null || foundVersion <= maxGroupVersion)
                        foundFileNames.Add(new KeyValuePair<Version, string>(foundVersion, Path.GetFileName(file)));
            }

            KeyValuePair<Version, string>? latestInstaller = null;
            if (foundFileNames.Count > 0)
            {
                // Sorting is ascending by version, so Last is the highest allowed installer.
                foundFileNames.Sort((v1, v2) => v1.Key.CompareTo(v2.Key));
                latestInstaller = foundFileNames.Last();
            }

            if (Comparison.SameText(template.format, "msi"))
                try
                {
                    const string minDeployVersion = "19.3.0.0"; // ESE Deploy DLLs must be at least this version to support archive index trimming etc.
                    var latestClientUpdate = UpdateManager.GetLatestClientUpdate(template.brandId, "Windows", ClientType.Enterprise, new Version(minDeployVersion), maxGroupVersion);
                    var binFolder = ASGlobals.Settings.DeployFolder;
                    
                    // A build happens only when no installer was found or the update's version is
                    // strictly higher, and only if the build tool is present.
                    if (latestClientUpdate != null && (!latestInstaller.HasValue || latestClientUpdate.Version > latestInstaller.Value.Key))
                        if (File.Exists(Formatting.CombinePath(binFolder, "DeploymentCmd.exe")))
                        {
                            var newFileName = filenameTemplate.Replace("{version}", latestClientUpdate.Version.ToString());
                            var updates = ASGlobals.Settings.UpdateSearchPath;
                            var settings = new Deployment(true)
                            {
                                Edition = ClientEdition.Enterprise,
                                OSPlatform = template.architecture == "x64" ? Platform.x64 : Platform.x86,
                                BrandId = template.brandId
                            };
                            var tempFolder = Formatting.CombinePath(Path.GetTempPath(), Guid.NewGuid().ToString());
                            // As in BuildMsi, output goes to a .tmp name and is moved to the
                            // template-derived name only after Build succeeds.
                            Build(settings, tempFolder, binFolder, updates, Formatting.CombinePath(folder, newFileName) + ".tmp");
                            Renvinex.Utilities.Storage.MoveFile(Formatting.CombinePath(folder, newFileName) + ".tmp", Formatting.CombinePath(folder, newFileName));
                            return newFileName;
                        }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Error trying to build new MSI:" + ex.Message);
                }

            if (!latestInstaller.HasValue)
                return null;
            return latestInstaller.Value.Value;
        }

        /// <summary>
        /// Does nothing unless group name, create key, account name, key and password are all
        /// supplied. On success, the new GUID is stored back into settings, one plugin for the
        /// edition is added to the group, and an account-settings update is queued. If the account
        /// already exists, its password and user key must match before its GUID is stored. Any
        /// other response code throws with its description.
        /// </summary>
        public void CreateAccount(ClientType edition, Dictionary<string, string> settings)
        {
            if (!settings.ContainsKey("accountgroupname") || !settings.ContainsKey("accountcreatekey") || !settings.ContainsKey("accountname") || !settings.ContainsKey("key") || !settings.ContainsKey("password"))
                return;

            // The limit entry is multiplied by 1024 and defaults to 0; for example, 5 becomes
            // 5120.
            var req = new ClientRequest
                      {
                          AccountName = settings["accountname"],
                          GroupName = settings["accountgroupname"],
                          Password = settings["password"],
                          UserKey = Conversion.ToUtf8(settings["key"]),
                          Limit = settings.GetValueOrDefault("limit", 0) * 1024, // in kb
                          Type = edition,
                          GroupKey = settings.GetValueOrDefault("accountcreatekey", String.Empty),
                          Plugins = new List<ClientPlugin>(1)
                                    {
                                        new ClientPlugin()
                                        {
                                            // The plugin number is the numeric value of the
                                            // edition, and the same number is used to look up its
                                            // name and id.
                                            Nr = (int)edition,
                                            Name = Conversion.ConvertToString(edition),
                                            Description = PluginManager.GetPluginName((int)edition),
                                            Version = new Version()
                                        }
                                    }
                      };
            var result = ClientRequestHelper.CreateAccount(req);
            if (result.Item2 == SPResponseCode.Success)
            {
                settings["accountguid"] = result.Item1.Guid;
                GroupManager.AddPlugins(result.Item1.BackupGroupId, PluginManager.GetPluginId((int)edition), 1);
                IBackupAccount backupAccount = result.Item1;
                // The queued work gets its own service provider and resolves IClientRequestHelper
                // from it. backupAccount is a local copy, so the ref update inside the callback
                // does not change result.
                ASConcurrentHelper.Queue(
                    (provider =>
                     {
                         provider.GetRequiredService<IClientRequestHelper>().
                             UpdateAccountSettingsOnSS(
                             req, BackupAccountHelper.GetAccountInfo(req.AccountGuid),
                             ref backupAccount);
                     }));
            }
            else
                if (result.Item2 == SPResponseCode.AccountAlreadyExists)
                {
                    var accountGuid = LegacyMapper.GetAccountGuid(settings["accountgroupname"], settings["accountname"]);
                    var account = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);

                    // The password is checked by Base64-encoding its SHA-1 hash and comparing it
                    // with the stored hash. The key check runs only after the password matches.
                    if ((req.Password.ToSHA1Hash().ToBase64() != account.PasswordHash))
                        throw new ApplicationException(SPResponseCode.PasswordIncorrect.GetDescription());

                    if (!SPUtils.CheckUserKey(account.FixedKey, accountGuid, req.UserKey))
                        throw new ApplicationException(SPResponseCode.InvalidEncryptionKey.GetDescription());

                    settings["accountguid"] = accountGuid;
                }
                else
                    throw new ApplicationException(result.Item2.GetDescription());
        }
    }
}
