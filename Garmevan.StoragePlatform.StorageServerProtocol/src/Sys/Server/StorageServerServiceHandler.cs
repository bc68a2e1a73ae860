/*
 * Routes HTTP requests for a storage server to an IStorageServerService, using the HTTP method and
 * the first path segment, but only after the base CommonServerServiceHandler has had the chance to
 * handle them. DELETE and PUT manage stored keys. POST creates sessions of several kinds after
 * checking query parameters. Any other method serves keys, mirror credentials, event polling and
 * supported versions. Invalid input surfaces as HttpException with a status code, while some
 * outcomes are written straight onto the response and still count as handled. CommsTest calls the
 * service through a local admin proxy, and TestEvents pushes one sample of each event kind through
 * the event manager.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

/// <summary>
/// This module contains the implementation of operations in the ISS communication protocol
/// that can only be invoked by a StorageServer (ServerType: SS) account
/// </summary>
namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Server
{
    /// <summary>
    /// Keeps the service, event manager, activity manager and performance helper given at
    /// construction; request handling also reads and writes process-wide Globals and SSGlobals, so
    /// results can depend on state left by other requests.
    /// </summary>
    public class StorageServerServiceHandler : CommonServerServiceHandler
    {
        /// <summary>
        /// Shared by all instances; here it only records a rejected snapshot date just before the
        /// exception for it is thrown.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Internal property to handle caching of event manager.
        /// </summary>
        private ISSEventManager EventManager { get; }
        /// <summary>
        /// Internal property to handle caching of activity manager.
        /// </summary>
        private IActivityManager ActivityManager { get; }
        /// <summary>
        /// The same service instance is also handed to the base class, so base handling and the
        /// switch below act on one object.
        /// </summary>
        private readonly IStorageServerService storageServerService;

        /// <summary>
        /// Used by both CommsTest and TestEvents; in TestEvents its LogPerformanceCounters call
        /// produces the performance entry, with no QueueEvent call for that kind.
        /// </summary>
        private ISSPerformanceHelper SSPerformaceHelper { get; }

        /// <summary>
        /// Handler for storage server service communcations.
        /// </summary>
        /// <param name="storageServerService"></param>
        /// <param name="eventManager"></param>
        /// <param name="activityManager"></param>
        public StorageServerServiceHandler(IStorageServerService storageServerService, ISSEventManager eventManager, IActivityManager activityManager, ISSPerformanceHelper ssPerformaceHelper) :
            base(storageServerService)
        {
            // Stores each dependency exactly as given; the exposing properties have no setters, so
            // these assignments are the only place they are set.
            this.storageServerService = storageServerService;
            ActivityManager = activityManager;
            EventManager = eventManager;
            SSPerformaceHelper = ssPerformaceHelper;
        }

        /// <summary>
        /// Handles the specified HTTP request for the storage server service
        /// </summary>
        public override bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // The base handler goes first; if it reports the request handled, nothing below runs,
            // so an operation it already serves can't be reached through this switch.
            if (base.HandleRequest(callContext, httpRequest, httpResponse))
                return true;

            // Only the first path segment picks the operation; later segments are read by single
            // cases, such as the account Guid for DELETE key or the test flag for event.
            string operation = httpRequest.RequestLevels[0];

            // The default branch covers every method other than DELETE, PUT and POST, so GET and
            // any other method all reach keys, mirrorcredentials, event and supportedversions.
            switch (httpRequest.HttpMethod)
            {
                case HttpRequestTypes.DELETE:
                    // An unknown DELETE operation returns false with no status set here, so the
                    // request counts as unhandled by this handler.
                    switch (operation)
                    {
                        case "key":
                            // the key operation requires a second level giving the de-activated account Guid
                            if (httpRequest.RequestLevels.Length < 2 || Renvinex.Utilities.Strings.Comparison.IsGuid(httpRequest.RequestLevels[1]) == false)
                                throw new HttpException((int)HttpStatusCode.BadRequest, "A valid account Guid was not supplied");
                            // Reached only with a second segment that passes the Guid check, so
                            // ClearKey never gets a missing or malformed id; its result is
                            // serialized in the format named by the Accept header.
                            httpResponse.Serialize(storageServerService.ClearKey(httpRequest.RequestLevels[1]), httpRequest.Accept);
                            break;
                        case "keys":  // delete key, optional conditions for delete key information.....
                            // No condition is read from the request, so ClearKeys runs with no
                            // filter; its result is serialized like the single-key case.
                            httpResponse.Serialize(storageServerService.ClearKeys(), httpRequest.Accept);
                            break;
                        default:
                            return false;
                    }
                    break;
                case HttpRequestTypes.PUT:
                    switch (operation)
                    {
                        case "keys":
                            // The request body must deserialize to a map of string to byte array;
                            // no body is written back, and control falls through to return true.
                            storageServerService.SetKeys(httpRequest.Deserialize<Dictionary<string, byte[]>>());
                            break;
                        case "task": // The Task API has been moved to the IIS hosted service, but the messages are still delivered to ISS - direct clients to the new location
                            {
                                // Both URLs are built from the Host header the client sent, so the
                                // new location points at whatever host name the client used to
                                // reach this server.
                                string destination = Renvinex.Utilities.Strings.Formatting.FormatWith("https://{0}/api/task/Queue", httpRequest.Host);
                                string swaggerUrl = Renvinex.Utilities.Strings.Formatting.FormatWith("https://{0}/api/swagger/index#/Queue", httpRequest.Host);
                                // A 404 with a Location header and a text body is sent instead of
                                // a redirect status, so a client that doesn't follow redirects
                                // still learns the new location from the message.
                                httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                                httpResponse.Location = destination;
                                string response = Renvinex.Utilities.Strings.Formatting.FormatWith("The Task API has been moved to:\r\n{0}\r\nFor documentation, please refer to {1}", destination, swaggerUrl);
                                // The message is serialized like any other payload and control
                                // then reaches the final return true, marking the request handled
                                // despite the 404.
                                httpResponse.Serialize(response, httpRequest.Accept);
                            }
                            break;
                        default:
                            return false;
                    }
                    break;
                case HttpRequestTypes.POST:
                    switch (operation)
                    {
                        // Every session request needs a type query parameter; a missing or
                        // unparsable one gives 400 before any other check.
                        case "session":  // start a new communications session
                            {
                                // Enum.TryParse is called case-insensitively, so 'snapshotsession'
                                // matches SnapshotSession; as with any Enum.TryParse it also
                                // accepts numeric strings, and a number that names no member
                                // reaches the default case.
                                string userType = httpRequest.QueryParams.GetValueOrDefault("type");
                                if (Enum.TryParse(userType, true, out HttpSessionType userClass) == false)
                                    throw new HttpException((int)HttpStatusCode.BadRequest, "Supply a valid session type");

                                // The snapshot case breaks and ends at the method's final return
                                // true, while the other cases return directly; the tunnel and
                                // agent cases can return true without creating a session once they
                                // have set an error status.
                                switch (userClass)
                                {
                                    // Account, fileSize and snapshotDate are all required and
                                    // checked in that order, so the first bad one decides the
                                    // error message.
                                    case HttpSessionType.SnapshotSession:
                                        {
                                            // Get and verify params
                                            if (httpRequest.QueryParams.TryGetValue("account", out string accountGuid) == false || string.IsNullOrWhiteSpace(accountGuid))
                                                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.Provide_Account);

                                            // Presence and a positive value are checked separately
                                            // but share one message, so 'fileSize=abc',
                                            // 'fileSize=0' and a missing fileSize all give the
                                            // same 400.
                                            if (httpRequest.QueryParams.TryGetValue("fileSize", out string snapshotFileSize) == false || string.IsNullOrWhiteSpace(snapshotFileSize))
                                                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.SupplySnapshotSizeParameter);

                                            // long.TryParse rejects text and values beyond the
                                            // range of long, and the <= 0 test rejects zero and
                                            // negatives, so only a positive size reaches the
                                            // service.
                                            if (long.TryParse(snapshotFileSize, out long snapshotSize) == false || snapshotSize <= 0)
                                                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.SupplySnapshotSizeParameter);

                                            // Only presence is checked here; the date is parsed by
                                            // ToDateTime below, but CreateSnapshotSession receives
                                            // the raw string, not the parsed value.
                                            if (httpRequest.QueryParams.TryGetValue("snapshotDate", out string dateString) == false || string.IsNullOrWhiteSpace(dateString))
                                                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.SupplySnapshotDateParameter);

                                            // Positive minutes mean the snapshot claims a time
                                            // later than the current UTC time; a date 90 minutes
                                            // ahead against a maximum of 60 gives 90 > 60 and is
                                            // refused, while any past date gives a negative value
                                            // and passes.
                                            var timeDifference = (dateString.ToDateTime() - DateTime.UtcNow).TotalMinutes;
                                            if (timeDifference > Globals.BaseSettings.MaximumBackupFutureDateDiscrepancy)
                                            {
                                                // the supplier submitted a date too far into the future, don't allow it
                                                var errorToThrow = String.Format(Properties.Resources.Backup_is_dated_x_minutes_into_the_future_which_exceeds_the_maximum_of_y_minutes, Math.Round(timeDifference).ToInvariantString(), Globals.BaseSettings.MaximumBackupFutureDateDiscrepancy.ToInvariantString());
                                                logger.Warn(errorToThrow);
                                                // The extra ISS error code lets a client tell a
                                                // failed date check apart from other 400 responses.
                                                throw new HttpException((int)HttpStatusCode.BadRequest, errorToThrow, (int)Garmevan.StoragePlatform.Common.Enums.ISSErrors.ISS_ERR_FAILED_BACKUP_DATE_SANITY);
                                            }
                                            // The service builds the session from the checked
                                            // account, positive size and date string; only its DTO
                                            // form is sent back, and 201 Created is set after
                                            // serialization.
                                            var s = storageServerService.CreateSnapshotSession(accountGuid, snapshotSize, dateString);
                                            HttpSession dto = s.GetDto();
                                            httpResponse.Serialize(dto, httpRequest.Accept);
                                            httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                        }
                                        break;

                                    // Needs only the account; the account must have a settings
                                    // file, be active and have a registered tunnel, checked in
                                    // that order.
                                    case HttpSessionType.StorageServerHttpTunnel:
                                        {
                                            // this is a proxy session for an agent - which has a tunnel established - get the clientId and check the tunnel context
                                            // there should be an appUserData object to give us useful info for logging and auth in here
                                            if (httpRequest.QueryParams.TryGetValue("account", out string accountGuid) == false || string.IsNullOrWhiteSpace(accountGuid))
                                                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.Provide_Account);

                                            // check for the existence of an account settings path for the account with the supplied guid
                                            string accountDir = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
                                            // The settings file must already exist in the account
                                            // directory, so GetOrCreate below is only reached for
                                            // a file that is already there.
                                            string settingsPath = accountDir.CombinePath("Settings.txt");
                                            if (settingsPath.FileExists() == false)
                                                throw new HttpException((int)HttpStatusCode.BadRequest, "Account settings file does not exist", (int)Garmevan.StoragePlatform.Common.Enums.ISSErrors.ISS_ERR_PATH_NOT_FOUND);

                                            AccountSettings settings = AccountSettings.GetOrCreate(settingsPath, accountGuid);
                                            // An inactive account is refused with 403 before any
                                            // tunnel lookup, so a disabled account gets no proxy
                                            // session even when its agent is connected.
                                            if (settings.Active == false)
                                                throw new HttpException((int)HttpStatusCode.Forbidden, "The backup account or group is disabled", (int)Garmevan.StoragePlatform.Common.Enums.ISSErrors.ISS_ERR_NOT_ACTIVE);

                                            // check to see if an agent is connected via tunnel for this GUID
                                            if (SSCommsManager.TryGetTunnelContext(accountGuid, out var tunnelContext))
                                            {
                                                // The tunnel session lives one hour; the cast needs
                                                // CreateSPSession to return an SPHttpTunnelSession
                                                // for this type, otherwise an InvalidCastException
                                                // leaves this method.
                                                var s = (SPHttpTunnelSession)storageServerService.CreateSPSession(HttpSessionType.StorageServerHttpTunnel, TimeSpan.FromHours(1));
                                                // Version and brand come from the agent's own tunnel
                                                // request, while Location is the host of the call
                                                // being served now.
                                                s.ClientVersion = tunnelContext.Request.UserAgentInfo.VersionString;
                                                s.UserName = accountGuid;
                                                s.Brand = tunnelContext.Request.UserAgentInfo.BrandId;
                                                s.Location = callContext.Request.Host;
                                                // Update information is attached before SaveSession,
                                                // so the saved session already carries it when its
                                                // DTO is produced.
                                                UpdateManager.GetClientUpdates(s);
                                                storageServerService.SaveSession(s);
                                                HttpSession dto = s.GetDto();
                                                httpResponse.Serialize(dto, httpRequest.Accept);
                                                httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                            }
                                            else
                                            {
                                                // With no tunnel the reply is 404 with a description
                                                // naming the Guid and no body; the case still
                                                // returns true because the request was fully
                                                // answered.
                                                httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                                                httpResponse.StatusDescription = "No tunnel has been registered for account with GUID " + accountGuid;
                                            }
                                            return true;
                                        }

                                    // Both agent session types share every step and differ only in
                                    // the Resource path set below.
                                    case HttpSessionType.AgentServiceSession:
                                    case HttpSessionType.AgentServiceSessionNoTimeout:
                                        // this is a proxy session to retrieve the data key
                                        if (CheckPragmaHeader(httpRequest, httpResponse) == false)
                                        {
                                            // CheckPragmaHeader comes from the base class and is
                                            // given the response as well; this line only adds the
                                            // 401 status.
                                            httpResponse.StatusCode = (int)HttpStatusCode.Unauthorized;
                                            return true;
                                        }
                                        if (httpRequest.QueryParams.TryGetValue("account", out string agentAccountGuid) == false || string.IsNullOrWhiteSpace(agentAccountGuid))
                                            throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.Provide_Account);

                                        // The data key must already be in the cache for this
                                        // account; if it isn't, 503 asks the caller to retry and
                                        // no session is created.
                                        if (SSGlobals.DataKeyCache.TryGetValue(agentAccountGuid, out byte[] dataKey) == false)
                                        {
                                            httpResponse.StatusDescription = "The data key is not currently available, try again later";
                                            httpResponse.StatusCode = (int)HttpStatusCode.ServiceUnavailable;

                                            return true;
                                        }

                                        // Created with the parsed type and no lifetime argument,
                                        // unlike the tunnel and default cases.
                                        var agentSession = storageServerService.CreateSPSession(userClass);
                                        agentSession.UserName = agentAccountGuid;
                                        // The password is the SHA-256 hash of the cached data key
                                        // written as hex, so sessions for the same account and key
                                        // all get the same password.
                                        agentSession.Password = dataKey.ToSHA256Hash().ToHex();
                                        // The no-timeout type is limited to the backups path and
                                        // the ordinary type to the wider client path.
                                        agentSession.Resource = userClass == HttpSessionType.AgentServiceSessionNoTimeout ? "/api/client/backups/" : "/api/client/";
                                        // Saved through the session object itself, unlike the
                                        // tunnel case, which saves through the service.
                                        agentSession.SaveSession();
                                        httpResponse.Serialize(agentSession.GetDto(), httpRequest.Accept);
                                        httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                        return true;

                                    // Covers every parsed type not listed above, including numeric
                                    // values that name no member.
                                    default:
                                        {
                                            // default session - query params can be passed to the SPSession depending on the setting
                                            //   userlevel=ttl - time to live in minutes
                                            TimeSpan ttl = TimeSpan.Zero;
                                            // ttl is read only when present; otherwise
                                            // TimeSpan.Zero reaches CreateSPSession, and the
                                            // service decides what a zero lifetime means.
                                            if (httpRequest.QueryParams.ContainsKey("ttl"))
                                            {
                                                // The value is taken as whole minutes, so ttl=30
                                                // becomes a 30-minute TimeSpan, with 0 as the
                                                // fallback passed to GetValueOrDefault.
                                                int mins = httpRequest.QueryParams.GetValueOrDefault("ttl", 0);
                                                ttl = TimeSpan.FromMinutes(mins);
                                            }

                                            // Unlike the tunnel and agent cases, no explicit save
                                            // call follows creation here.
                                            SPHttpSession s = storageServerService.CreateSPSession(userClass, ttl);
                                            HttpSession dto = s.GetDto();
                                            httpResponse.Serialize(dto, httpRequest.Accept);
                                            httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                        }
                                        return true;
                                }
                            }
                            // Reached only from the snapshot case, because every other session
                            // type has already returned.
                            break;
                        default:
                            return false;
                    }
                    break;

                default:
                    switch (operation)
                    {
                        // Any method not handled above reaches this branch, so a GET, HEAD or
                        // other method on keys all return the key set.
                        case "keys":  // get key, optional conditions for differential synchronisation
                            // Unlike the other read operations here, GetKeys receives this
                            // request's call context.
                            httpResponse.Serialize(storageServerService.GetKeys(callContext), httpRequest.Accept);
                            break;
                        case "mirrorcredentials": // for server to server communications only, sent to primary ss (iss server) when using cc credentials on the web. also used for offsite db encrypted agentservice calls
                            // No request parameter is read; the service's credentials object is
                            // serialized whole.
                            httpResponse.Serialize(storageServerService.GetMirrorCredentials(), httpRequest.Accept);
                            break;
                        case "event":  // query params determine where in the event queue we start, require minical, maxical
                            // A second segment of exactly 'test' queues sample events instead of
                            // polling; the comparison is case-sensitive, so 'Test' takes the
                            // normal polling path.
                            if (httpRequest.RequestLevels.Length > 1 && httpRequest.RequestLevels[1] == "test")
                            {
                                // usage: http://<ip>?event/test
                                httpResponse.Serialize(TestEvents(), "text/plain;");
                            }
                            else
                            {
                                // Without a lastevent parameter eventId stays null, and GetEvent
                                // gets null, as in the comms test.
                                string eventId = null;
                                if (httpRequest.QueryParams.TryGetValue("lastevent", out string lastEvent))
                                    eventId = lastEvent;

                                // these are CW headers for identification purposes
                                if (httpRequest.RequestHeaders.TryGetValue("AllowBackups", out string allowBackupString))
                                    Globals.AllowBackups = allowBackupString.ToBool();

                                // these are CW headers for identification purposes
                                if (httpRequest.RequestHeaders.TryGetValue("NoBackupReason", out string noBackupReason))
                                    Globals.NoBackupReason = noBackupReason;

                                // The result for the given starting point is serialized in the
                                // Accept format before telemetry is turned off for the request.
                                var e = storageServerService.GetEvent(eventId);
                                httpResponse.Serialize(e, httpRequest.Accept);
                                // hide telemetry for event long polling, as this can negatively affect the DB with many concurrent connections
                                httpRequest.HideTelemetry = true;
                            }
                            break;

                        // Returns the service's supported versions with no input from the request.
                        case "supportedversions":
                            httpResponse.Serialize(storageServerService.GetSupportedVersions(), httpRequest.Accept);
                            break;

                        default:
                            // Unlike the other unknown-operation branches, this one sets 404 and a
                            // description naming the path before returning false.
                            httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                            httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                            return false;
                    }
                    break;
            }
            // Every path that breaks out of the outer switch counts as handled, including the PUT
            // task message and PUT keys with no response body.
            return true;
        }

        /// <summary>
        /// This is a proxy call for the common server service's CommsTest, which does some extra checks on collaboration and identities
        /// </summary>
        /// 
        /// <returns> Whether comms test was successful or not as a string. </returns>
        public override string CommsTest(CallContext callContext)
        {
            // Builds a multi-line report: the base test output first, then one pass or FAILED line
            // for each proxy call.
            StringBuilder retVal = new StringBuilder();
            retVal.AppendLine(base.CommsTest(callContext));

            // The flag is raised on the real service while the proxied calls run, and lowered only
            // after the using block ends.
            storageServerService.CommsTestFlag = true;
            retVal.AppendLine("Testing calls on IStorageServerService");
            // The proxy reaches this same server over localhost on the public port with admin
            // credentials, so each call passes through the full HTTP path, including
            // HandleRequest, rather than calling the service directly.
            using (IStorageServerService proxy = SPProxyFactory.Instance.GetProxy<IStorageServerService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass))
            {
                // Each call has its own try/catch, so a failure is recorded as a line and the
                // remaining calls still run.
                try
                {
                    retVal.AppendLine("ChildServers() PASSED: servers=" + proxy.ChildServers().Count);
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("ChildServers() FAILED: " + ex.Message);
                }

                try
                {
                    // we call the perf logger extra times to try and cause the admin privilege escalation occurring at times
                    SSPerformaceHelper.LogPerformanceCounters();
                    // The three logging calls share GetEvent's try block, so an exception from any
                    // of them is reported as a GetEvent failure.
                    SSPerformaceHelper.LogPerformanceCounters();
                    SSPerformaceHelper.LogPerformanceCounters();
                    // Null asks for events with no starting point, the same as a poll without
                    // lastevent.
                    var evt = proxy.GetEvent(null);
                    retVal.AppendLine("GetEvent() PASSED: " + evt);
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("GetEvent() FAILED: " + ex.Message);
                }

                try
                {
                    // Only the absence of an exception counts as a pass; the returned keys are
                    // discarded.
                    proxy.GetKeys(callContext);
                    retVal.AppendLine("GetKeys() PASSED: ");
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("GetKeys() FAILED: " + ex.Message);
                }

                try
                {
                    var mirrorCredentials = proxy.GetMirrorCredentials();
                    // The report includes the Enabled flag, so the output shows whether mirroring
                    // is on.
                    retVal.AppendLine("GetMirrorCredentials() PASSED: MirrorEnabled=" + mirrorCredentials.Enabled);
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("GetMirrorCredentials() FAILED: " + ex.Message);
                }

                try
                {
                    // Saves a certificate entry named commstest whose data is the same word as
                    // UTF-8 bytes; a false return is reported as FAILED with no exception.
                    bool result = proxy.SaveCertificate("commstest", "commstest".ToUtf8());
                    retVal.AppendLine("SaveCertificate() " + (result ? "PASSES" : "FAILED"));
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("SaveCertificate() FAILED: " + ex.Message);
                }

                try
                {
                    // An empty dictionary runs the key-setting path with no entries.
                    proxy.SetKeys(new Dictionary<string, byte[]>());
                    retVal.AppendLine("SetKeys()  PASSES");
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("SetKeys() FAILED: " + ex.Message);
                }

                try
                {
                    // Only the absence of an exception counts; the returned versions are not
                    // shown.
                    proxy.GetSupportedVersions();
                    retVal.AppendLine("GetSupportedVersions()  PASSES");
                }
                catch (Exception ex)
                {
                    retVal.AppendLine("GetSupportedVersions() FAILED: " + ex.Message);
                }
            }
            // Runs after every proxy call and after the proxy is disposed.
            storageServerService.CommsTestFlag = false;

            return retVal.ToString();
        }

        #region Event Queue Testing

        /// <summary>
        /// Enqueues all events to ensure all tests are hit
        /// </summary>
        /// <returns>A string of messages per test</returns>
        private string TestEvents()
        {
            // Each section queues one sample event inside its own try/catch and appends one line,
            // so the result lists a Queued or FAILED line for each event kind in a fixed order.
            StringBuilder sb = new StringBuilder();

            #region BaseEventArgs
            try
            {
                // InitiatedBy comes from the process-wide Globals.CallContext, because this method
                // is not given the request's own CallContext.
                EventManager.QueueEvent(new BaseEventArgs
                {
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                });
                sb.AppendLine("Queued BaseEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued BaseEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region BaseStatsEventArgs
            try
            {
                // Same base fields as the plain event, plus an account Guid field.
                EventManager.QueueEvent(new BaseStatsEventArgs
                {
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                });
                sb.AppendLine("Queued BaseStatsEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued BaseStatsEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region BackupEventArgs
            try
            {
                EventManager.QueueEvent(new BackupEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                });
                sb.AppendLine("Queued BackupEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued BackupEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region IntegrityEventArgs
            try
            {
                // Full level with Fixes false describes a full check that made no repairs.
                EventManager.QueueEvent(new IntegrityEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    Type = Garmevan.StoragePlatform.Common.Enums.IntegrityCheckLevel.Full,
                    Fixes = false,
                });
                sb.AppendLine("Queued IntegrityEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued IntegrityEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region MirrorEventArgs
            try
            {
                // All counters are zero and UpToDate is true, which describes a mirror run with
                // nothing to send.
                EventManager.QueueEvent(new MirrorEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    FilesSent = 0,
                    FilesMissing = 0,
                    DataSent = 0,
                    UpToDate = true,
                });
                sb.AppendLine("Queued MirrorEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued MirrorEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region MirrorSummaryEventArgs
            try
            {
                // LastTried is null, and both timestamps use local time through DateTime.Now
                // rather than UTC.
                EventManager.QueueEvent(new MirrorSummaryEventArgs
                {
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    StartedTime = DateTime.Now,
                    CompletedTime = DateTime.Now,
                    Accounts = 0,
                    DataSent = 0,
                    MaxTimeReached = false,
                    LastError = "Testing",
                    LastTried = null,
                });
                sb.AppendLine("Queued MirrorSummaryEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued MirrorSummaryEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region RestoreEventArgs
            try
            {
                // RestoreType is sent as the integer value of RestoreType.Folder.
                EventManager.QueueEvent(new RestoreEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    BytesSentPerSec = 0,
                    ClientAddress = "test",
                    FilesSending = 0,
                    RestoreCompleted = true,
                    RestoreType = (int)RestoreType.Folder,
                    SizeSending = 0,
                });
                sb.AppendLine("Queued RestoreEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued RestoreEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region AccountMoveEventArgs
            try
            {
                // The move event carries zero files and size and a text value for the new storage
                // server.
                EventManager.QueueEvent(new AccountMoveEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    Files = 0,
                    Size = 0,
                    NewStorageServer = "test"
                });
                sb.AppendLine("Queued AccountMoveEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued AccountMoveEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region AccountEnableEventArgs
            try
            {
                EventManager.QueueEvent(new AccountEnableEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    Active = true
                });
                sb.AppendLine("Queued AccountEnableEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued AccountEnableEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region RollUpEventArgs
            try
            {
                EventManager.QueueEvent(new RollUpEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                });
                sb.AppendLine("Queued RollUpEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued RollUpEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region HsmEventArgs
            try
            {
                // The Hsm fields are fixed sample values: a tar format, a local path, a short text
                // and a roll-up date of now.
                EventManager.QueueEvent(new HsmEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    Format = "tar",
                    Location = "c:\\temp",
                    MetaData = "Testing 123",
                    RollUpDate = DateTime.Now
                });
                sb.AppendLine("Queued HsmEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued HsmEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region ServerTraceEventArgs
            try
            {
                EventManager.QueueEvent(new ServerTraceEventArgs
                {
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                });
                sb.AppendLine("Queued ServerTraceEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued ServerTraceEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region PerformanceEventArgs
            try
            {
                // There is no QueueEvent call here; the line reports Queued as soon as
                // LogPerformanceCounters returns without throwing.
                SSPerformaceHelper.LogPerformanceCounters();
                sb.AppendLine("Queued PerformanceEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued PerformanceEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region ActivityEventArgs
            try
            {
                // Uses live state: the mirror and roll-up flags from SSGlobals and the activity
                // manager's current list, not fixed sample values.
                EventManager.QueueEvent(new ActivityEventArgs
                {
                    MirrorActive = SSGlobals.IsMirrorActive,
                    RollupActive = SSGlobals.IsRollupActive,
                    ActivityList = ActivityManager.ActivityList
                });
                sb.AppendLine("Queued ActivityEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued ActivityEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region StartupEventArgs
            try
            {
                // Carries the running version string from Globals.Version.
                EventManager.QueueEvent(new StartupEventArgs
                {
                    Version = Globals.Version.ToString()
                });
                sb.AppendLine("Queued StartupEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued StartupEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region AccountSettingsEventArgs
            try
            {
                EventManager.QueueEvent(new AccountSettingsEventArgs
                {
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                });
                sb.AppendLine("Queued AccountSettingsEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued AccountSettingsEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region SendAccountGuidsArgs
            try
            {
                // Sends an empty list of group account names.
                EventManager.QueueEvent(new SendAccountGuidsArgs
                {
                    GroupAccountNames = new List<string>(),
                });
                sb.AppendLine("Queued SendAccountGuidsArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued SendAccountGuidsArgs FAILED: " + ex.Message);
            }
            #endregion

            #region SisEventArgs
            try
            {
                // Only the server Guid is set on this event.
                EventManager.QueueEvent(new SisEventArgs
                {
                    ServerGuid = "00000000-0000-0000-0000-000000000000",
                });
                sb.AppendLine("Queued SisEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued SisEventArgs FAILED: " + ex.Message);
            }
            #endregion

            #region OverlimitEventArgs
            try
            {
                // ProtectedSize is zero, so the sample describes an account with no protected
                // data.
                EventManager.QueueEvent(new OverlimitEventArgs
                {
                    AccountGuid = "00000000-0000-0000-0000-000000000000",
                    Duration = new TimeSpan(),
                    InitiatedBy = Globals.CallContext.UserName,
                    ProtectedSize = 0,
                });
                sb.AppendLine("Queued OverlimitEventArgs");
            }
            catch (Exception ex)
            {
                sb.AppendLine("Queued OverlimitEventArgs FAILED: " + ex.Message);
            }
            #endregion

            // The text goes back to HandleRequest, which serializes it as text/plain.
            return sb.ToString();
        }
        #endregion
    }
}
