/*
 * Validates a storage server address written as host and port joined by a colon, and looks that
 * server up. It rejects the request if the server is unknown or offline. It then opens an admin
 * proxy to the server and has it create a ten-minute session, registers that session with the
 * local session manager, and returns it as a transfer object. GetServerByIpPort returns null for
 * any malformed address, so GetLogSessionOnSS reports a bad format and an unknown server with the
 * same 400 error.
 */
#region

using System;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Exceptions;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs
{
    public class LogSessionApiService : LogApiService, ILogSessionApiService
    {
        public LogSessionApiService(IServerStatus serverStatus, ISPSessionManager sessionManager, ILegacyMapper legacyMapper) : base(serverStatus)
        {
            SessionManager = sessionManager;
            LegacyMapper = legacyMapper;
        }

        private ISPSessionManager SessionManager { get; }

        private ILegacyMapper LegacyMapper { get; }

        /// <summary>
        /// The checks run from cheapest to costliest. An empty address throws ArgumentException
        /// rather than HttpException. Only after the lookup and the online check pass is a proxy
        /// opened.
        /// </summary>
        public HttpSession GetLogSessionOnSS(string ipPort)
        {
            if (ipPort.IsNullOrEmpty())
            {
                throw new ArgumentException("Server address not specified");
            }

            var backupServer = GetServerByIpPort(ipPort);
            if (backupServer == null)
            {
                throw new HttpException(400, "Invalid Server " + ipPort);
            }

            if (backupServer.OnLine == false)
            {
                throw new HttpException(400, "Server offline " + ipPort);
            }

            // The proxy is disposed when the using block ends, which happens after the session has
            // been registered and converted.
            using (var spCommsManagerProxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>(ipPort, "admin",
                ASGlobals.GetAdminPassword(ipPort), true))
            {
                var ss_session = spCommsManagerProxy.CreateSPSession(HttpSessionType.AccountServerPrimary, TimeSpan.FromMinutes(10), null); // hard coded to primary until there is a Primary server type
                SessionManager.AddSession(ss_session, true);
                return ss_session.GetDto(false);
            }
        }

        internal IBackupServer GetServerByIpPort(string storageServer)
        {
            var parts = storageServer?.Split(':');
            if (parts == null || parts.Length < 2 || !int.TryParse(parts[1], out var serverPort))
            {
                return null;
            }

            return LegacyMapper.GetServerByIpAndPort(parts[0], serverPort);
        }
    }
}
