using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Strings;
#if NETCORE2_1
using Garmevan.StoragePlatform.Common.Native;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.health;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Renvinex.Utilities;
#else
using Newtonsoft.Json;
using Formatting = Renvinex.Utilities.Strings.Formatting;
#endif

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.system
{
    public class SSSystemApiService : SPSystemApiService
    {
        public SSSystemApiService(
            Lazy<ISPServerManager> spServerManager, 
            ISPSettingsHelper settingsHelper, 
            ISPUpdateHelper spUpdateHelper, 
            ISPTelemetryHelper telemetryHelper, 
            Lazy<IDotNetVersionsHelper> dotNetVersionsHelper 
		)
            : base(spServerManager, settingsHelper, spUpdateHelper, telemetryHelper, dotNetVersionsHelper)
        {
        }
		
        public IEnumerable<dtoTunnelConnection> GetTunnelConnections(string accountGuid)
        {
            return SSCommsManager.TunnelConnections().Where(
                o => Formatting.IsNullOrEmpty(accountGuid) || o.AccountGuid.Equals(accountGuid, StringComparison.OrdinalIgnoreCase)
            );
        }

        public Int32 FlushDataIndexCache(Boolean log)
        {
            return StorageServer.SingleInstanceStorage.DataIndex.FlushCache(log);
        }
		  
        public DataFileIO GetDataFileIO()
        {
            return SSGlobals.DataFileIOStats;
        }
	}
	
    public class SSSystemApiServiceHandler : SPSystemApiServiceHandler
    {
        private readonly SSSystemApiService ssSystemApiService;
        public SSSystemApiServiceHandler(SSSystemApiService ssSystemApiService) : base(ssSystemApiService)
        {
            this.ssSystemApiService = ssSystemApiService;
        }

        public override bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            if (base.HandleRequest(callContext, httpRequest, httpResponse))
                return true;
            
            switch (httpRequest.RequestLevels[0])
            {
                case "tunnels":
                    var accountGuid = (httpRequest.RequestLevels.Length > 1) ? httpRequest.RequestLevels[1] : null;
                    httpResponse.Serialize(ssSystemApiService.GetTunnelConnections(accountGuid), httpRequest.Accept);
                    break;
                case "flushdataindexcache":
                    httpResponse.Serialize($"Data index now has {ssSystemApiService.FlushDataIndexCache(httpRequest.QueryParams.ContainsKey("logentries"))} entries", httpRequest.Accept);
                    break;
                case "datafileio":
                    httpResponse.Serialize(ssSystemApiService.GetDataFileIO(), httpRequest.Accept);
                    break;
                default:
                    httpResponse.StatusCode = 404;
                    httpResponse.StatusDescription =  "Operation Not Found: " + httpRequest.Path;
                    return false;
            }
            return true;
        }
    }
}
