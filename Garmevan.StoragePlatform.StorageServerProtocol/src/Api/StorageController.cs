/*
 * Serves account storage listings over HTTP to callers in the admin or mirror role. Get turns the
 * query string into a filter that maps setting names to values. For a caller from the request
 * context who is not an admin, it pins the MirrorUser filter entry to that caller's name.
 * GetAccountStorageInfo walks every account directory from the account manager and reads
 * Settings.txt and LocalSettings.txt as name/value lines. It fills an AccountStorage entry and
 * yields it only if it passes the filter; Get then checks the mirror user again before returning
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api
{
    [Authorize(Roles = "admin, mirror")]
    [Route("api/[controller]")]
    public class StorageController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Set by the constructor. Each listing asks this factory for a new account manager, which
        /// supplies the account directories.
        /// </summary>
        private ISSFactory ssFactory;

        public StorageController(ISSFactory ssFactory)
        {
            this.ssFactory = ssFactory;
        }

        [ProducesResponseType(typeof(List<AccountStorage>), 200)]
        [HttpGet("{type}")]
        public List<AccountStorage> Get(string type)
        {
            // Stays empty when there is no request, and an empty filter lets every account
            // through.
            Dictionary<string, string> filter = new Dictionary<string, string>();
            string forcedMirrorUser = null;
            if (Request != null)
            {
                // Each query parameter becomes a filter entry, matched against setting names in
                // either file. For example, ?AccountGroup=Sales keeps only accounts whose
                // AccountGroup line has the value Sales.
                filter = Context.Request.Query.ToDictionary(x => x.Key, x => x.Value.Single());

                // A caller that is not an admin sees only its own accounts, so its user name
                // replaces any MirrorUser value it sent in the query.
                if (Context.Items.ContainsKey(SPCommsManager.SPRequestContextKey) &&
                    Context.Items[SPCommsManager.SPRequestContextKey] is CallContext context &&
                    !context.Admin)
                {
                    filter["MirrorUser"] = context.UserName;
                    forcedMirrorUser = context.UserName;
                }
            }

            if (type == "accounts")
            {
                // A second check on entries the filter already passed. With forcedMirrorUser null
                // every entry stays; otherwise only entries whose MirrorUser matches the caller's
                // name remain.
                return GetAccountStorageInfo(filter)
                    .Where(a => forcedMirrorUser == null || Comparison.SameText(a.MirrorUser, forcedMirrorUser))
                    .ToList();
            }

            // Any type other than accounts is answered with 400 Bad Request.
            throw new System.Web.Http.HttpResponseException(HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// A lazy iterator that reads one folder at a time as the caller enumerates, so the ToList
        /// in Get is what triggers the file reads.
        /// </summary>
        private IEnumerable<AccountStorage> GetAccountStorageInfo(Dictionary<string, string> filter)
        {
            foreach (FileInformation fileInformation in ssFactory.CreateAccountManager().GetAllAccountDirsInformation())
            {
                string folder = fileInformation.FullPath;
                string settingsPath = folder.CombinePath("Settings.txt");
                string localSettingsPath = folder.CombinePath("LocalSettings.txt");
                //must all exist
                if (!(File.Exists(settingsPath)
                    && File.Exists(localSettingsPath))) continue;

                // Turns false at the first setting whose value differs from the filter value of
                // the same name, and stays false for the rest of this folder.
                bool filterMatch = true;
                AccountStorage entry = new AccountStorage();

                try
                {
                    #region settings
                    //settings
                    List<string> lines = Renvinex.Utilities.Storage.ReadFileContentsWithRetry(settingsPath, 5000)
                        .FromUtf8(true).GetLines().ToList();

                    // True from the start only for an empty filter; otherwise at least one filter
                    // key must appear in the account's files. With the filter {AccountGroup:
                    // Sales, Foo: x} and no Foo line, a matching AccountGroup line is enough, but
                    // a folder with neither line is dropped.
                    bool filterSettingMatch = filter == null || filter.Count == 0;

                    foreach (string line in lines)
                    {
                        string name;
                        string value;
                        if (Conversion.ExtractNameAndValue(line, out name, out value))
                        {
                            if (filter != null
                                && filter.TryGetValue(name, out string filterValue))
                            {
                                if (!Comparison.SameText(value, filterValue))
                                {
                                    filterMatch = false;
                                    // Stops reading Settings at the first mismatch; the check
                                    // after the loop then skips the folder before LocalSettings is
                                    // opened.
                                    break;
                                }
                                filterSettingMatch = true;
                            }

                            switch (name)
                            {
                                case "AccountGuid":
                                    entry.AccountGuid = value;
                                    break;
                                case "AccountName":
                                    entry.AccountName = value;
                                    break;
                                case "AccountGroup":
                                    entry.AccountGroup = value;
                                    break;
                                case "ServerGuids":
                                    entry.SourceSSId = value;
                                    break;
                                case "HomeServerGuid":
                                    entry.HomeSSId = value.GetGuidRecoveryPart();
                                    break;
                                case "ClientVersion":
                                    entry.ClientVersion = value;
                                    break;
                                case "Limit":
                                    // Example: Limit=10 becomes 10 * 1048576 = 10485760 bytes.
                                    entry.Limit = value.ToLong() * (1024 * 1024);//saved in MB, but needed in bytes
                                    break;
                                case "Active":
                                    entry.Active = value.ToBool();
                                    break;
                                case "Features":
                                    entry.Features = value;
                                    break;
                            }
                        }
                    }

                    if (!filterMatch) continue;
                    #endregion

                    #region LocalSettings
                    //LocalSettings
                    lines = Renvinex.Utilities.Storage.ReadFileContentsWithRetry(localSettingsPath, 5000)
                        .FromUtf8(true).GetLines().ToList();
                    foreach (string line in lines)
                    {
                        string name;
                        string value;
                        if (Conversion.ExtractNameAndValue(line, out name, out value))
                        {
                            if (Comparison.SameText(name, "MirrorUser"))
                            {
                                // Only the text before the first @ is kept, so bob@host is stored
                                // and compared as bob. This happens before the filter check, so a
                                // forced user name without a host part can match.
                                value = value?.Split('@')[0];
                            }

                            if (filter != null
                                && filter.TryGetValue(name, out string filterValue))
                            {
                                if (!Comparison.SameText(value, filterValue))
                                {
                                    filterMatch = false;
                                    break;
                                }
                                filterSettingMatch = true;
                            }

                            switch (name)
                            {
                                case "AccountType":
                                    entry.AccountType = value;
                                    break;
                                case "MirrorUser":
                                    entry.MirrorUser = value;
                                    break;
                                case "LastBackupDate":
                                    entry.LastBackupDate = Conversion.ToDateTime(value, "r");
                                    break;
                                case "BackupCount":
                                    entry.BackupCount = Conversion.ToInt(value);
                                    break;
                                case "OnDiskSize":
                                    entry.OnDisk = Conversion.ToLong(value);
                                    break;

                                case "ProtectedSizeLB":
                                    entry.ProtectedSizeLastBackup = Conversion.ToLong(value);
                                    break;
                                case "SelectedSize":
                                    entry.SelectedSize = Conversion.ToLong(value);
                                    break;
                                case "ProtectedSize":
                                    entry.ProtectedSizeAllBackups = Conversion.ToLong(value);
                                    break;
                                case "OnDiskFootprint":
                                    entry.OnDiskFootprint = Conversion.ToLong(value);
                                    break;
                                case "OnDiskFootprintTimestamp":
                                    entry.OnDiskFootprintTimestamp = Conversion.ToDateTime(value, "r");
                                    break;
                                case "HSMExportedSize":
                                    entry.HSMExportedSize = Conversion.ToLong(value);
                                    break;
                                case "HSMExportedCount":
                                    entry.HSMExportedCount = Conversion.ToLong(value);
                                    break;
                            }
                        }
                    }

                    // The entry is kept only if no value mismatched in either file and, for a
                    // non-empty filter, at least one filter key was found.
                    if (!(filterMatch && filterSettingMatch)) continue;
                    #endregion
                }
                catch (Exception e)
                {
                    // A failure while reading or parsing one folder is logged and that folder is
                    // skipped, so the rest of the listing still comes back.
                    logger.Error(e, "Error reading account settings for account folder {0}".FormatWith(folder));
                    continue;
                }

                yield return entry;
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
