/*
 * Account-server side of the common server service: it adds data key cache clearing, database
 * restore from a zip stream, queued licence check-ins and an account access check, and overrides
 * session creation and key retrieval. Tunnel session requests are forwarded to the account's
 * storage server through a proxy, then registered, given absolute client download URIs when they
 * have none, and audited; other session types fall back to the base class. Collaborators arrive
 * through the constructor, and the restore helper is resolved lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities.Collections;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys.Server
{
    public class AccountServerService : CommonServerService, IAccountServerService
    {
        #region Fields

        private static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lazy so the restore helper is only built when RestoreDatabase first needs it.
        /// </summary>
        private Lazy<IASRestoreHelper> _restoreHelper;

        #endregion

        #region Constructors
        public AccountServerService(IASConcurrentHelper asConcurrentHelper, Lazy<ISPSessionManager> sessionManager,
                                    Lazy<ISPTelemetryHelper> telemetryHelper, Lazy<ISPPasswordHelper> passwordHelper,
                                    Lazy<ISPServersHelper> serversHelper, Lazy<ISPServerBackupHelper> serverBackupHelper,
                                    IASDataKeyManager asDataKeyManager, IDbAccess dbAccess, ISPProxyFactory spProxyFactory, 
                                    Lazy<IASRestoreHelper> restoreHelper) :
            base(sessionManager, telemetryHelper, passwordHelper, serversHelper, serverBackupHelper)
        {
            _logger.Trace("Class lifetime - creating AccountServerService");
            ASConcurrentHelper = asConcurrentHelper;
            ASDataKeyManager = asDataKeyManager;
            DbAccess = dbAccess;
            SPProxyFactory = spProxyFactory;
            _restoreHelper = restoreHelper;
        }
        #endregion

        #region Properties
        private IASConcurrentHelper ASConcurrentHelper { get; }

        private IDbAccess DbAccess { get; }

        private IASDataKeyManager ASDataKeyManager { get; }

        private ISPProxyFactory SPProxyFactory { get; }

        public IASRestoreHelper ASRestoreHelper
        {
            get
            {
                return _restoreHelper.Value;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Any exception from the key manager becomes its message, returned instead of thrown, so
        /// callers get a string on success and failure alike.
        /// </summary>
        public string ClearKey(string accountGuid)
        {
            try
            {
                ASDataKeyManager.ClearKey(accountGuid);
                return $"Keys for account {accountGuid} has been removed from DataKeyCache";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string ClearKeys()
        {
            try
            {
                ASDataKeyManager.ClearKeys();
                return Properties.Resources.All_keys_has_been_cleared_from_DataKeyCache;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void RestoreDatabase(System.IO.Stream zipStreamWithDb)
        {
            // During a comms test the stream is read to its end into Stream.Null, so the upload
            // completes but nothing is restored.
            if (CommsTestFlag)
            {
                zipStreamWithDb.CopyTo(System.IO.Stream.Null);
                return;
            }

            this.ASRestoreHelper.RestoreDbFromAccountServer(zipStreamWithDb);
        }

        public void QueueCheckIn()
        {
            // The check-in is passed to the concurrent helper as a callback that resolves
            // ILicenceManager from the provider it is given.
            this.ASConcurrentHelper.Queue(provider =>
            {
                var licenceManager = provider.GetRequiredService<ILicenceManager>();
                licenceManager.CheckIn();
            });
        }

        public override SPHttpSession CreateSPSession(HttpSessionType type = HttpSessionType.Http,
                                                      TimeSpan timeSpan = default,
                                                      string extraParams = null)
        {
            // The ambient call context supplies the account (as its Context), the encoded query
            // string, the host and the user name used below.
            CallContext callContext = Globals.CallContext;

            switch (type)
            {
                case HttpSessionType.Tunnel:
                case HttpSessionType.RemoteTunnel:
                    // tunnel session need to be handled by STS, forward it,
                    var backupAccountInfo = callContext.Context as BackupAccountInfo;
                    if (backupAccountInfo == null)
                        throw new HttpException(404, "Account info not initialised");

                    string storageServerURL = backupAccountInfo.StorageServer;
                    int storageServerPort = backupAccountInfo.StorageServerPort;
                    // The proxy targets the account's own storage server with that server's admin
                    // password and is disposed once the session is prepared.
                    using (var sssProxy = SPProxyFactory.GetProxy<IStorageServerService>(storageServerURL,
                               storageServerPort, "admin",
                               ASGlobals.GetAdminPassword(storageServerURL, storageServerPort), secure: true))
                    {
                        // The encoded query string is forwarded with the caller's name appended as
                        // a URL-encoded User parameter, e.g. 'a=1' and user 'j doe' give
                        // 'a=1&User=j+doe'.
                        var session = sssProxy.CreateSPSession(type, timeSpan,
                            callContext.Request.QueryStringEncoded + "&User=" +
                            System.Net.WebUtility.UrlEncode(callContext.UserName));

                        // Only tunnel-type sessions returned by the storage server are added to
                        // the local session manager.
                        if (session.SessionType == HttpSessionType.RemoteTunnel || session.SessionType == HttpSessionType.Tunnel)
                            SessionManager.AddSession(session, true);

                        if (session is SPHttpTunnelSession tunnelSession)
                        {
                            // Client download URIs are filled in only when the storage server left
                            // them empty.
                            if (tunnelSession.ClientUri.IsNullOrEmpty())
                            {
                                UpdateManager.GetClientUpdates(tunnelSession);

                                if (!tunnelSession.ClientUri.IsNullOrEmpty())
                                {
                                    var serverAddress = "https://" + callContext.Request.Host;
                                    tunnelSession.ClientUri = $"{serverAddress}{tunnelSession.ClientUri}";
                                    tunnelSession.JreUri = $"{serverAddress}{tunnelSession.JreUri}";
                                    tunnelSession.BrandUri = $"{serverAddress}{tunnelSession.BrandUri}";
                                }

                                // The session is saved again after this step, whether or not
                                // updates were found.
                                SessionManager.SaveSession(tunnelSession);
                            }

                            // Audit tunnel request
                            BackupAccount.Audit(backupAccountInfo.Id, null, null, null, Globals.CallContext.UserName,
                                type == HttpSessionType.Tunnel ? nameof(HttpSessionType.Tunnel) : nameof(HttpSessionType.RemoteTunnel));
                        }

                        return session;
                    }
                default:
                    return base.CreateSPSession(type, timeSpan, extraParams);
            }
        }

        /// <inheritdoc/>
        public bool DoesUserHaveAccessToAccount(string accountGuid)
        {
            // Access means the Guid appears among the accounts the database returns for the
            // current call context; string equality here is ordinal and case-sensitive.
            var accountCol =
                DbAccess.BackupAccount.GetAccountsForUser(Globals.CallContext)
                        .Where(x => x.Guid == accountGuid);
            return accountCol.Any();
        }

        public override Dictionary<string, byte[]> GetKeys(CallContext callContext)
        {
            // The call context is ignored; the data key manager's full key dictionary is returned
            // for any caller.
            return ASDataKeyManager.GetAllKeys();
        }
        #endregion
    }
}
