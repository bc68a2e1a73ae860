/*
 * Routes account-server REST requests to the injected IAccountServerService. HandleRequest first
 * lets the common-server base handler try, then dispatches on the HTTP method and the first path
 * level. Returning false tells the caller that nothing was handled here, and true means the
 * response was written. Bad input is raised as an HttpException carrying a 400, 403 or 404 status.
 * CommsTest extends the base report by calling this service back through a local proxy while
 * CommsTestFlag is set, which is how the report and the service-side flag work together.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys.Server
{
    /// <summary>
    /// Gives the same service to the base class, so shared operations and the common comms test are
    /// answered there before the account-server cases below.
    /// </summary>
    public class AccountServerServiceHandler : CommonServerServiceHandler
    {
        /// <summary>
        /// This is the same instance the base receives, held under its account-server type so
        /// members like ClearKey, CreateSPSession and RestoreDatabase can be reached.
        /// </summary>
        private readonly IAccountServerService _accountServerService;

        public AccountServerServiceHandler(IAccountServerService accountServerService)
            : base(accountServerService)
        {
            _accountServerService = accountServerService;
        }

        /// <summary>
        /// Sets the flag so RestoreDatabase discards the 1024-byte dummy stream, then calls itself
        /// through a local proxy; each call reports PASSED or FAILED separately and the flag is
        /// cleared afterwards.
        /// </summary>
        public override string CommsTest(CallContext callContext)
        {
            var sb = new StringBuilder();

            // The base report is appended first, so the combined output shows the common section
            // and then the account-server section.
            sb.AppendLine(base.CommsTest(callContext));

            // The flag is set only after the base report is built, so it applies to the proxy
            // calls below and not to the base's own calls.
            _accountServerService.CommsTestFlag = true;

            sb.AppendLine("");
            sb.AppendLine("Testing calls on IAccountServerService");

            // The proxy loops back to this host on the public port with the admin credentials over
            // a secure connection, so each call travels the network path rather than calling the
            // service object directly.
            using (var asProxy = SPProxyFactory.Instance.GetProxy<IAccountServerService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass, secure: true))
            {
                // The stream holds 1024 zero bytes; its content is only a payload to send.
                var testStream = new System.IO.MemoryStream(new byte[1024]);
                // Each call has its own try/catch, so a failure in RestoreDatabase still lets
                // ClearKeys run and report.
                try
                {
                    asProxy.RestoreDatabase(testStream);
                    sb.AppendLine("RestoreDatabase() PASSED");
                }
                catch (Exception ex)
                {
                    sb.AppendLine("RestoreDatabase() FAILED: " + ex.Message);
                }

                try
                {
                    asProxy.ClearKeys();
                    sb.AppendLine("ClearKeys() PASSED");
                }
                catch (Exception ex)
                {
                    sb.AppendLine("ClearKeys() FAILED: " + ex.Message);
                }

            }
            _accountServerService.CommsTestFlag = false;

            return sb.ToString();
        }

        /// <summary>
        /// Returns false for unknown operations so another handler may try; true when handled here.
        /// </summary>
        public override bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            //If commontServerHandler knows what to do, let it take care of it
            if (base.HandleRequest(callContext, httpRequest, httpResponse))
                return true;

            // The first path level names the operation; the same name can mean different things
            // under different methods, e.g. "keys" clears under DELETE and returns keys under GET.
            string operation = httpRequest.RequestLevels[0];

            // Handle this service's operations
            var httpMethod = httpRequest.HttpMethod;

            switch (httpMethod)
            {
                case "DELETE":
                    switch (operation)
                    {
                        case "key":
                            // Expects a path like key/{guid}; anything shorter or not a guid is a
                            // 400.
                            if (httpRequest.RequestLevels.Length < 2
                                || !Comparison.IsGuid(httpRequest.RequestLevels[1]))
                                throw new HttpException(400, "A valid account Guid was not supplied");

                            // The guid goes to the service as the raw string from the path, for
                            // example key/{guid} passes RequestLevels[1].
                            httpResponse.Serialize(_accountServerService.ClearKey(httpRequest.RequestLevels[1]), httpRequest.Accept);
                            break;
                        case "keys":
                            {
                                // The result of clearing every key is serialized in whatever
                                // format the Accept header asks for.
                                httpResponse.Serialize(_accountServerService.ClearKeys(), httpRequest.Accept);

                                break;
                            }
                        default:
                            // An unknown DELETE operation returns false without touching the
                            // status, leaving the response for another handler.
                            return false;
                    }
                    break;
                case "POST":
                    switch (operation)
                    {
                        case "checkin":
                            {
                                // Only queues a check-in; nothing is serialized, so the response
                                // has no body.
                                _accountServerService.QueueCheckIn();
                                break;
                            }
                        case "session":
                            {
                                // The type is parsed case-insensitively, so "tunnel" matches
                                // Tunnel; a missing type yields null, TryParse fails, and the
                                // result is a 400.
                                if (!Enum.TryParse(httpRequest.QueryParams.GetValueOrDefault("type"), true,
                                        out HttpSessionType sessionType))
                                    throw new HttpException(400, Properties.Resources.InvalidSessionType);

                                // Session types other than the two tunnels skip every account
                                // check and leave callContext.Context as it was.
                                if (sessionType == HttpSessionType.Tunnel || sessionType == HttpSessionType.RemoteTunnel)
                                {
                                    if (sessionType == HttpSessionType.Tunnel)
                                    {
                                        // A Tunnel session needs a positive fileSize and a
                                        // snapshotDate; both are checked before the account
                                        // lookup.
                                        if (!httpRequest.QueryParams.TryGetValue("fileSize", out var fileSizeString) ||
                                            string.IsNullOrWhiteSpace(fileSizeString))
                                            throw new HttpException(400, Properties.Resources.Provide_File_Size);

                                        // Values like "0", "-5" or "abc" all fail here with the
                                        // same message as a missing fileSize.
                                        if (!long.TryParse(fileSizeString, out var fileSize) || fileSize <= 0)
                                            throw new HttpException(400, Properties.Resources.Provide_File_Size);

                                        // If the session is a backup session we have to check if it have a future snapshot date
                                        if (!httpRequest.QueryParams.TryGetValue("snapshotDate", out var snapshotDateString) ||
                                            string.IsNullOrWhiteSpace(snapshotDateString))
                                            throw new HttpException(400, Properties.Resources.Provide_Snapshot_Date);

                                        var snapshotDate = snapshotDateString.ToDateTime();
                                        // Positive when the snapshot lies ahead of UTC now. With a
                                        // maximum of 60, a date 90 minutes ahead gives 90 > 60 and
                                        // is rejected; past dates always pass.
                                        var difference = (snapshotDate - DateTime.UtcNow).TotalMinutes;
                                        // The setting is compared against TotalMinutes, so it is
                                        // taken as a number of minutes.
                                        var maxFutureDiscrepancy = Globals.BaseSettings.MaximumBackupFutureDateDiscrepancy;
                                        if (difference > maxFutureDiscrepancy)
                                            throw new HttpException(400,
                                                string.Format(Properties.Resources
                                                    .Backup_is_dated_x_minutes_into_the_future_which_exceeds_the_maximum_of_y_minutes,
                                                    Math.Round(difference).ToInvariantString(), maxFutureDiscrepancy.ToInvariantString()));
                                    }

                                    // Both tunnel kinds need the account query parameter, checked
                                    // after any Tunnel-only size and date checks.
                                    if (!httpRequest.QueryParams.TryGetValue("account", out var accountGuid) || string.IsNullOrWhiteSpace(accountGuid))
                                        throw new HttpException(400, Properties.Resources.Provide_Account);

                                    if (!Comparison.IsGuid(accountGuid))
                                        throw new HttpException(400, "Account GUID is not valid");

                                    // Loads the account by guid; IsNew means no row matched.
                                    var backupAccountInfo = new AccountServer.DataAccess.BackupAccountInfo(
                                        AccountServer.DataAccess.BackupAccountInfo.Columns.Guid,
                                        accountGuid);
                                    // The 404 for an unknown account applies to both tunnel kinds.
                                    if (backupAccountInfo.IsNew)
                                        throw new HttpException(404,
                                            $"Account with GUID {accountGuid} not found");

                                    // Only remote tunnels check the active and group flags and the
                                    // caller's access; the not-found wording hides whether the
                                    // account exists.
                                    if (sessionType == HttpSessionType.RemoteTunnel)
                                    {
                                        // The checks run in order: account disabled, then group
                                        // disabled, then caller access; the first that fails
                                        // decides the 403 message.
                                        if (!backupAccountInfo.Active)
                                        {
                                            throw new HttpException(403, $@"Account is disabled");
                                        }
                                        if (backupAccountInfo.GroupDisabled)
                                        {
                                            throw new HttpException(403, $@"Group is disabled");
                                        }

                                        // Access is checked by account guid alone; the caller's
                                        // identity is not passed from here.
                                        if (!_accountServerService.DoesUserHaveAccessToAccount(accountGuid))
                                            throw new HttpException(403, $"Account with GUID {accountGuid} not found");
                                    }

                                    // CreateSPSession reads this to find the storage server to
                                    // forward to.
                                    callContext.Context = backupAccountInfo;
                                }

                                // Zero time-to-live unless ttl is given; GetValueOrDefault with 0
                                // covers an unparsable value.
                                var timeToLive = new TimeSpan();
                                // With ttl=30 the session gets 30 minutes; with ttl present but
                                // unparsable it falls back to 0 minutes, the same as when ttl is
                                // absent.
                                if (httpRequest.QueryParams.ContainsKey("ttl"))
                                {
                                    var timeToLiveMinutes = httpRequest.QueryParams.GetValueOrDefault("ttl", 0);
                                    timeToLive = TimeSpan.FromMinutes(timeToLiveMinutes);
                                }
                                // The session is created only after all validation above has
                                // passed, so a rejected request creates nothing.
                                var session = _accountServerService.CreateSPSession(sessionType, timeToLive);
                                var sessionDto = session.GetDto();
                                httpResponse.Serialize(sessionDto, httpRequest.Accept);
                                // The status is set to 201 Created after the DTO body has been
                                // serialized.
                                httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                break;
                            }
                        default:
                            {
                                // An unknown POST operation returns false without a 404, unlike
                                // the PUT and GET defaults.
                                return false;
                            }
                    }
                    break;
                case "PUT":
                    switch (operation)
                    {
                        case "database":
                            {
                                // An empty body is accepted and does nothing.
                                if (httpRequest.ContentLength > 0)
                                {
                                    // The segment stops reading at ContentLength and leaves the
                                    // request stream open for the server to finish with.
                                    _accountServerService.RestoreDatabase(new SegmentStream(httpRequest.InputStream,
                                                                                            httpRequest.ContentLength,
                                                                                            leaveOpen: true));
                                }
                                // No result is serialized for a database restore, so success has
                                // an empty body.
                                break;
                            }
                        default:
                            {
                                // The status and description are set before returning false, so
                                // they stay in place if no later handler overwrites them.
                                httpResponse.StatusCode = 404;
                                httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                                return false;
                            }
                    }
                    break;
                case "GET":
                    switch (operation)
                    {
                        case "keys":
                            {
                                // Keys are only returned over a secure connection.
                                if (!callContext.SecureConnection)
                                    throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("Require Secure Channel");

                                // The call context is passed through to GetKeys, and the result is
                                // serialized in the Accept format.
                                httpResponse.Serialize(_accountServerService.GetKeys(callContext),
                                                       httpRequest.Accept);

                                break;
                            }
                        default:
                            {
                                // This mirrors the PUT default: 404 with the request path in the
                                // description, then false.
                                httpResponse.StatusCode = 404;
                                httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                                return false;
                            }
                    }
                    break;
                // Methods other than DELETE, POST, PUT and GET are not handled, and the response
                // is left untouched.
                default:
                    return false;
            }

            // This is reached only when a case broke out of its switch after handling the request.
            return true;
        }
    }
}
