using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities;
using Renvinex.Utilities.Logging;
using Renvinex.Utilities.Strings;
using NLog;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
#if NETCORE2_1
using Garmevan.StoragePlatform.Common.Native;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.health;
using Microsoft.Extensions.Logging;
using Renvinex.Utilities;
#else
using Newtonsoft.Json;
using Formatting = Renvinex.Utilities.Strings.Formatting;
using NLog;
#endif

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.storage
{
    public class SSStorageApiService : ISSStorageApiService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ISSFactory ssFactory;

        public SSStorageApiService(ISSFactory ssFactory)
        {
            this.ssFactory = ssFactory;
        }

        public IEnumerable<AccountStorage> GetAccountStorageInfo(Dictionary<string, string> filter)
        {
            var accountManager = ssFactory.CreateAccountManager();
            foreach (var accountInfo in accountManager.GetAllAccountDirsInformation())
            {
                var accountDir = accountInfo.FullPath;
                var settingsFile = Formatting.CombinePath(accountDir, "Settings.txt");
                var localFile = Formatting.CombinePath(accountDir, "LocalSettings.txt");
                if (!File.Exists(settingsFile) || !File.Exists(localFile))
                    continue;

                bool include = true;
                var accountStorage = new AccountStorage();

                try
                {
                    // Read Settings file
                    var listOfSettings = Storage.ReadFileContentsWithRetry(settingsFile, 5000).FromUtf8().GetLines();
                    bool filterOk = (filter == null || filter.Count == 0);
                    foreach (var setting in listOfSettings)
                    {
                        if (setting.ExtractNameAndValue(out var name, out var value) == false)
                            continue;

                        if (filter != null && filter.TryGetValue(name, out var filterValue))
                        {
                            if (value.SameText(filterValue) == false)
                            {
                                include = false;
                                break;
                            }
                            else
                            {
                                filterOk = true;
                            }
                        }
                        switch (name)
                        {
                            case nameof(AccountStorage.AccountGuid):
                                accountStorage.AccountGuid = value;
                                break;
                            case nameof(AccountStorage.AccountName):
                                accountStorage.AccountName = value;
                                break;
                            case nameof(AccountStorage.AccountGroup):
                                accountStorage.AccountGroup = value;
                                break;
                            case "ServerGuids":
                                accountStorage.SourceSSId = value;
                                break;
                            case nameof(AccountStorage.ClientVersion):
                                accountStorage.ClientVersion = value;
                                break;
                            case nameof(AccountStorage.Limit):
                                accountStorage.Limit = value.ToLong() * 1024 * 1024;
                                break;
                            case nameof(AccountStorage.Active):
                                accountStorage.Active = value.ToBool();
                                break;
                            case nameof(AccountStorage.Features):
                                accountStorage.Features = value;
                                break;
                            case "HomeServerGuid":
                                accountStorage.HomeSSId = value.GetGuidRecoveryPart();
                                break;
                        }
                    } // foreach setting

                    if (!include)
                        continue;

                    // Read Local settings file 
                    listOfSettings = Storage.ReadFileContentsWithRetry(localFile, 5000).FromUtf8().GetLines();
                    foreach (var setting in listOfSettings)
                    {
                        if (setting.ExtractNameAndValue(out var name, out var value) == false)
                            continue;

                        if (name.SameText("MirrorUser"))
                            value = value?.Split('@')[0];

                        if (filter != null && filter.TryGetValue(name, out var filterValue))
                        {
                            if (value.SameText(filterValue) == false)
                            {
                                include = false;
                                break;
                            }
                            else
                            {
                                filterOk = true;
                            }
                        }
                        switch (name)
                        {
                            case nameof(AccountStorage.AccountType):
                                accountStorage.AccountType = value;
                                break;
                            case nameof(AccountStorage.MirrorUser):
                                accountStorage.MirrorUser = value;
                                break;
                            case nameof(AccountStorage.LastBackupDate):
                                accountStorage.LastBackupDate = value.ToDateTime("r");
                                break;
                            case nameof(AccountStorage.BackupCount):
                                accountStorage.BackupCount = value.ToInt();
                                break;
                            case "OnDiskSize":
                                accountStorage.OnDisk = value.ToLong(); // value used for OnDisk
                                break;
                            case "ProtectedSizeLB":
                                accountStorage.ProtectedSizeLastBackup = value.ToLong();
                                break;
                            case nameof(AccountStorage.SelectedSize):
                                accountStorage.SelectedSize = value.ToLong();
                                break;
                            case "ProtectedSize":
                                accountStorage.ProtectedSizeAllBackups = value.ToLong();
                                break;
                            case nameof(AccountStorage.OnDiskFootprint):
                                accountStorage.OnDiskFootprint = value.ToLong();
                                break;
                            case nameof(AccountStorage.OnDiskFootprintTimestamp):
                                accountStorage.OnDiskFootprintTimestamp = value.ToDateTime("r");
                                break;
                            case nameof(AccountStorage.HSMExportedSize):
                                accountStorage.HSMExportedSize = value.ToLong();
                                break;
                            case nameof(AccountStorage.HSMExportedCount):
                                accountStorage.HSMExportedCount = value.ToLong();
                                break;
                        }
                    } // foreach setting

                    if (!include || !filterOk)
                        continue;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error reading account settings for account folder {0}".FormatWith(accountDir));
                    continue;
                }

                yield return accountStorage; 
            }
        }
    }
	
    public class SSStorageApiServiceHandler : IRestHandler
    {
		private readonly ISSStorageApiService storageService;
		
        public SSStorageApiServiceHandler(ISSStorageApiService ssStorageApiService)
        {
            this.storageService = ssStorageApiService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            httpResponse.ContentType = null; // let Serialize do its job
            httpResponse.OutputStream = null;
            
            
            switch (httpRequest.RequestLevels[0])
            {
                case "accounts":
                    switch (httpRequest.HttpMethod)
                    {
                        case "GET":
                            if (!callContext.Admin)
                                httpRequest.QueryParams["MirrorUser"] = callContext.UserName;

                            var accountStorageInfo = storageService.GetAccountStorageInfo(httpRequest.QueryParams);
                            // One other matching filter key lets an account with no MirrorUser pass,
                            // so a non-admin caller gets only the accounts that name it.
                            if (!callContext.Admin)
                                accountStorageInfo = accountStorageInfo.Where(a => a.MirrorUser.SameText(callContext.UserName));

                            httpResponse.Serialize(accountStorageInfo, httpRequest.Accept);
                            break;

                        default:
                            httpResponse.StatusCode = 501;
                            break;
                    }
                    break;
            }
            return true;
        }
    }
}
