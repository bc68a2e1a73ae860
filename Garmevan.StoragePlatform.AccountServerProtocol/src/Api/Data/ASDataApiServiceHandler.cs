/*
 * Serves REST requests for data erasure resources under the "erasures" path segment and hands the
 * actual work to an IASDataErasureApiService. HandleRequest clears the response defaults, requires
 * a secure connection and rejects clients whose protocol version is above
 * Globals.MaxGen3ProtocolVersion. It then branches on the HTTP method and on the path segments in
 * RequestLevels: GET reads erasures and their sub-resources, POST creates an erasure or updates
 * its file list, and PATCH applies key/value changes. The private helpers check access against the
 * session's authorised accounts or the service's group rules, and throw HttpException with
 * Forbidden on failure. A false return marks a request this handler did not serve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IdentityModel.Tokens;
using NLog;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Wrappers;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dtoDataErasure = Garmevan.StoragePlatform.AccountServer.DataTransferObjects.dtoDataErasure;
using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using dtoMount = Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure.dtoMount;
using Renvinex.Utilities.Streams;
using AccountServerResources = Garmevan.StoragePlatform.AccountServer.Properties.Resources;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Data
{
    public class ASDataApiServiceHandler : IRestHandler
    {
        /// <summary>
        /// First path segment that every GET and PATCH route, and the handled POST routes, must
        /// match exactly.
        /// </summary>
        private const string ERASURES = "erasures";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ASDataApiServiceHandler(IASDataErasureApiService asDataErasureService)
        {
            DataErasureService = asDataErasureService;
        }

        /// <summary>
        /// Set once by the constructor; every data read, permission decision and update goes
        /// through this service.
        /// </summary>
        private IASDataErasureApiService DataErasureService { get; }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Response fields are cleared before any check so that an early throw or a
            // route-specific branch starts from a known state.
            httpResponse.ContentType = null;
            httpResponse.KeepAlive = false;
            httpResponse.OutputStream = null;
            string jsonBody;
            // Checked before the path is looked at, so plain connections fail for every route,
            // including those this handler would not serve.
            if (!callContext.SecureConnection)
            {
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("This service require a secure channel");
            }

            // A missing or empty User-Agent only logs a warning and the request continues.
            if (httpRequest.UserAgentInfo == null || httpRequest.UserAgentInfo.InfoString.IsNullOrEmpty())
            {
                _logger.Warn("The proper request info properties was not provided in the UserAgent HTTP header field");
            }

            // With no UserAgentInfo the lifted comparison of null against the maximum is false, so
            // such requests are not rejected here.
            if (httpRequest.UserAgentInfo?.ProtocolVer > Globals.MaxGen3ProtocolVersion)
            {
                throw new HttpException(HttpStatusCode.BadRequest,
                    string.Format(Resources.Only_protocol_versions_up_to_x_are_supported_not_y, Globals.MaxGen3ProtocolVersion,
                        httpRequest.UserAgentInfo.ProtocolVer), (int) WarningCode.UpgradeToNewerClient);
            }

            // Requires at least one path segment; later branches read RequestLevels[1] and [2]
            // only after checking the length.
            var requestType = httpRequest.RequestLevels[0];
            try
            {
                SPHttpSession session = callContext.Session;
                switch (httpRequest.HttpMethod)
                {
                    case "GET":
                        if (requestType != ERASURES)
                        {
                            return false;
                        }

                        // Parsed for every GET on erasures, so a malformed accountid query value
                        // fails with BadRequest even on routes that never use it.
                        var accountId = this.GetAccountIdQueryParameter(httpRequest.QueryParams);

                        // With only "erasures" in the path, all erasures visible to the caller's
                        // user name and session accounts are returned as DTOs.
                        if (httpRequest.RequestLevels.Length < 2)
                        {
                            httpResponse.Serialize(
                                this.DataErasureService.DataAccess.GetAllDataErasures(
                                    callContext.UserName,
                                    session?.AuthorisedAccounts).Select(e => new dtoDataErasure(e)),
                                "application/json");
                        }
                        else if (!Guid.TryParse(httpRequest.RequestLevels[1], out var requestGuid))
                        {
                            // A second segment that is not a GUID gives BadRequest, and the break
                            // skips the OK status set after the branches.
                            httpResponse.StatusCode = HttpStatusCode.BadRequest;
                            httpResponse.StatusDescription = Resources.Invalid_DataErasure_Request_Id;
                            break;
                        }
                        else if (httpRequest.RequestLevels.Length == 3)
                        {
                            // Only exactly three segments reach this sub-resource switch, as in
                            // erasures/{guid}/files.
                            switch (httpRequest.RequestLevels[2])
                            {
                                case "files":
                                    // With an account id the caller only needs that account in the
                                    // session, and the file list is filtered to it; without one,
                                    // group permission is checked against the whole erasure.
                                    if (accountId.HasValue)
                                    {
                                        this.ValidateAccountAuthorised(session, accountId.Value);
                                    }
                                    else
                                    {
                                        this.CheckIfUserHasPermissionToDeleteData(requestGuid, callContext);
                                    }

                                    var dataErasureFiles = this.DataErasureService.GetDataErasureFiles(requestGuid, accountId).ToList();
                                    httpResponse.Serialize(new dtoFileErasures(requestGuid, dataErasureFiles), "application/json");
                                    break;

                                // With an account id, results are limited to that single account,
                                // passed as the GUID's string form; otherwise the session's whole
                                // authorised account list is used.
                                case "results":
                                    if (accountId.HasValue)
                                    {
                                        this.ValidateAccountAuthorised(session, accountId.Value);
                                        httpResponse.Serialize(this.DataErasureService.GetDataErasureResults(
                                            requestGuid, new List<string>
                                            {
                                                accountId.ToString()
                                            }), "application/json");
                                    }
                                    else if (session?.AuthorisedAccounts == null)
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription =
                                            Resources.A_session_with_authorised_accounts_is_required;
                                        // Returns true so the request counts as handled while
                                        // keeping the BadRequest status instead of reaching the
                                        // later OK.
                                        return true;
                                    }
                                    else
                                    {
                                        httpResponse.Serialize(this.DataErasureService.GetDataErasureResults(requestGuid, session.AuthorisedAccounts), "application/json");
                                    }

                                    break;
                                case "audit":
                                    httpResponse.Serialize(this.DataErasureService.GetDataErasureAudit(requestGuid), "application/json");
                                    break;
                                case "logs":
                                    var logs = this.DataErasureService.GetDataErasureLogs(requestGuid);
                                    if (logs.IsNullOrEmpty())
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.NoContent;
                                    }
                                    else
                                    {
                                        // Logs are serialised in the client's Accept type rather
                                        // than fixed JSON like the other routes.
                                        httpResponse.Serialize(logs, httpRequest.Accept);
                                    }

                                    break;
                                // An unknown sub-resource sets BadRequest but still reports the
                                // request as not handled.
                                default:
                                    httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                    return false;
                            }
                        }
                        else
                        {
                            // Reached with exactly two segments and also with four or more, since
                            // only a length of three takes the sub-resource branch.
                            var dataErasure = this.DataErasureService.DataAccess.GetDataErasure(requestGuid);
                            // An IsNew erasure is the service's sign that nothing was stored under
                            // this GUID, so it is answered with NotFound and the OK below is
                            // skipped.
                            if (dataErasure.IsNew)
                            {
                                httpResponse.StatusCode = HttpStatusCode.NotFound;
                                break;
                            }
                            else
                            {
                                httpResponse.Serialize(new dtoDataErasure(dataErasure), "application/json");
                            }
                        }

                        // Reached by GET branches that end without an early break or return; those
                        // that break earlier keep the status they set.
                        httpResponse.StatusCode = HttpStatusCode.OK;
                        break;
                    case "POST":
                        // Plain string equality, so a value with parameters such as a charset is
                        // rejected as not JSON.
                        if (httpRequest.ContentType != "application/json")
                        {
                            httpResponse.StatusCode = HttpStatusCode.BadRequest;
                            httpResponse.StatusDescription = Resources.ContentType_must_be_json;
                        }
                        else
                        {
                            // The body is read before the path is checked, so the stream is
                            // consumed even for POST routes this handler then declines.
                            jsonBody = GetJsonBody(httpRequest);
                            if (requestType == ERASURES)
                            {
                                if (httpRequest.RequestLevels.Length == 1)
                                {
                                    JObject jbodyObject;
                                    try
                                    {
                                        jbodyObject = JsonConvert.DeserializeObject<JObject>(jsonBody);
                                    }
                                    catch (Exception)
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription = AccountServerResources.Malformed_Json_body;
                                        break;
                                    }

                                    // Both "reason" and "notes" must be present; their values are
                                    // converted with Value<string>() and passed on with the
                                    // caller's name and address.
                                    if (jbodyObject == null ||
                                        !jbodyObject.TryGetValue("reason", out var reason) ||
                                        !jbodyObject.TryGetValue("notes", out var notes))
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription = AccountServerResources.Malformed_Json_body;
                                        break;
                                    }

                                    var dataErasure = DataErasureService.CreateDataErasureRequest(reason.Value<string>(),
                                        notes.Value<string>(), httpRequest.UserName, callContext.RemoteAddress);

                                    // Redirects to the new resource by appending its GUID to the
                                    // request path, for example a POST to /erasures leads to
                                    // /erasures/{guid}.
                                    httpResponse.StatusCode = HttpStatusCode.Found;
                                    httpResponse.RedirectLocation = $"{httpRequest.Path}/{dataErasure.ErasureGuid}";
                                    break;
                                }

                                // Handles erasures/{guid}/files; the session check comes before
                                // the GUID is parsed, so a request with no session gets the
                                // session message even with a bad id.
                                if (httpRequest.RequestLevels.Length == 3)
                                {
                                    if (httpRequest.RequestLevels[2] != "files")
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        break;
                                    }

                                    if (session?.AuthorisedAccounts == null)
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription =
                                            Resources.A_session_with_authorised_accounts_is_required;
                                        break;
                                    }

                                    if (!Guid.TryParse(httpRequest.RequestLevels[1], out var erasureId))
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription = Resources.Invalid_DataErasure_Request_Id;
                                        break;
                                    }

                                    dtoFileErasure fileErasures;
                                    try
                                    {
                                        fileErasures = JsonConvert.DeserializeObject<dtoFileErasure>(jsonBody);
                                    }
                                    catch (Exception)
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription = AccountServerResources.Malformed_Json_body;
                                        break;
                                    }

                                    // Requires an account id and a first backup whose first mount
                                    // is non-null; any null along that chain counts as a malformed
                                    // body.
                                    if (fileErasures == null
                                        || string.IsNullOrWhiteSpace(fileErasures.AccountId)
                                        || fileErasures.Backups?.FirstOrDefault()?.Mounts?.FirstOrDefault() == null)
                                    {
                                        httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                        httpResponse.StatusDescription = AccountServerResources.Malformed_Json_body;
                                        break;
                                    }

                                    // Both checks throw Forbidden, so the update below runs only
                                    // for an authorised account that supports data erasure.
                                    ValidateAccountAuthorised(session, fileErasures.AccountId);
                                    CheckForDataErasureSupport(fileErasures.AccountId);

                                    DataErasureService.UpdateDataErasureFiles(erasureId, fileErasures, callContext.UserName,
                                        callContext.RemoteAddress);
                                    break;
                                }
                            }

                            // Reached for POST on any other first segment, and for erasures paths
                            // with two or more than three segments, which this handler does not
                            // serve.
                            return false;
                        }

                        break;
                    case "PATCH":
                        if (requestType != ERASURES)
                        {
                            return false;
                        }

                        // PATCH always needs the erasure GUID as the second segment; a missing or
                        // unparsable one gives the same message.
                        if (httpRequest.RequestLevels.Length < 2)
                        {
                            httpResponse.StatusCode = HttpStatusCode.BadRequest;
                            httpResponse.StatusDescription = AccountServerResources.ErasureId_invalid_or_missing;
                            break;
                        }

                        if (!Guid.TryParse(httpRequest.RequestLevels[1], out var erasureGuid))
                        {
                            httpResponse.StatusCode = HttpStatusCode.BadRequest;
                            httpResponse.StatusDescription = AccountServerResources.ErasureId_invalid_or_missing;
                            break;
                        }

                        Dictionary<string, string> patch;
                        try
                        {
                            // An empty or absent body yields an empty string, which Json.NET
                            // deserialises to null, so that case takes the no-data branch below.
                            jsonBody = GetJsonBody(httpRequest);
                            var jObject = JsonConvert.DeserializeObject<JObject>(jsonBody);
                            if (jObject == null)
                            {
                                httpResponse.StatusCode = HttpStatusCode.BadRequest;
                                httpResponse.StatusDescription = Resources.No_supplied_data_to_patch_DataErasure;
                                break;
                            }

                            // Any failure while reading, parsing or converting the body to string
                            // pairs is caught below and answered as a malformed body.
                            patch = jObject.ToObject<Dictionary<string, string>>();
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex, "Malformed JSON body for {0}", httpRequest.Path);
                            httpResponse.StatusCode = HttpStatusCode.BadRequest;
                            httpResponse.StatusDescription = AccountServerResources.Malformed_Json_body;
                            break;
                        }

                        // The permission check is passed as a delegate, so the service decides
                        // whether and when to run it during the patch.
                        DataErasureService.PatchDataErasure(
                            erasureGuid,
                            patch,
                            callContext.UserName,
                            callContext.RemoteAddress,
                            () => this.CheckIfUserHasPermissionToDeleteData(erasureGuid, callContext));

                        httpResponse.StatusCode = HttpStatusCode.NoContent;
                        break;
                    // Other HTTP methods leave the response unchanged and still fall through to
                    // return true.
                    default:
                        break;
                }
            }
            catch (RemoteServerException ex)
            {
                // A remote Locked status, or a remote exception type named AccountLockedException,
                // is rethrown as a local AccountLockedException that wraps the original; anything
                // else is rethrown unchanged.
                _logger.Debug(ex, ex.Message);
                if (ex.StatusCode == HttpStatusCode.Locked
                    || ex.ExceptionType == typeof(AccountLockedException).Name)
                {
                    throw new AccountLockedException(ex.Message, ex);
                }

                throw;
            }

            // True means the request was handled, including the branches that only set an error
            // status.
            return true;
        }

        /// <summary>
        /// Converts the GUID to its string form so that both overloads share one check.
        /// </summary>
        private void ValidateAccountAuthorised(SPHttpSession session, Guid accountGuid)
        {
            this.ValidateAccountAuthorised(session, accountGuid.ToString());
        }

        private void ValidateAccountAuthorised(SPHttpSession session, string accountId)
        {
            // An empty id, a missing session or account list, or an id not in that list all give
            // Forbidden; matching ignores case, so upper- and lower-case hex GUIDs compare equal.
            if (string.IsNullOrWhiteSpace(accountId)
                || session?.AuthorisedAccounts == null
                || !session.AuthorisedAccounts.Contains(accountId, StringComparer.OrdinalIgnoreCase))
            {
                throw new HttpException(HttpStatusCode.Forbidden, "User does not have permission to delete from this Account");
            }
        }

        private void CheckIfUserHasPermissionToDeleteData(Guid erasureGuid, CallContext callContext)
        {
            // Admins skip the group check entirely.
            if (!callContext.Admin)
            {
                IEnumerable<string> accountsWithinGroup;
                // On refusal the service supplies the accounts or groups involved through the out
                // parameter, which are logged before Forbidden is thrown.
                if (!DataErasureService.IsUserAllowedToDeleteData(erasureGuid, null, callContext.UserName,
                    callContext.GroupAdmin, callContext.AdminBackupGroup, out accountsWithinGroup))
                {
                    _logger.Warn($"User {callContext.UserName} does not have permission to delete data for accounts in the following group(s):\r\n{string.Join(",\r\n", accountsWithinGroup)}");
                    throw new HttpException(HttpStatusCode.Forbidden, "You do not have permission to delete data for all accounts in this Deletion Request");
                }
            }
        }

        /// <summary>
        /// Returns null when the "accountid" key is absent and throws BadRequest when it is present
        /// but not a GUID, so callers can tell "no filter" apart from "bad filter".
        /// </summary>
        private Guid? GetAccountIdQueryParameter(Dictionary<string, string> queryParams)
        {
            var keyName = "accountid";
            if (queryParams.TryGetValue(keyName, out var value))
            {
                if (!Guid.TryParse(value, out var accountGuid))
                {
                    throw new HttpException(HttpStatusCode.BadRequest, Resources.Invalid_Account_Id);
                }

                return accountGuid;
            }

            return null;
        }

        /// <summary>
        /// Forbidden is thrown when the service reports that the account does not support data
        /// erasure.
        /// </summary>
        internal void CheckForDataErasureSupport(string accountGuid)
        {
            if (!DataErasureService.CheckForSupport(accountGuid))
            {
                throw new HttpException(HttpStatusCode.Forbidden, AccountServerResources.DataErasures_not_supported);
            }
        }

        private string GetJsonBody(SPHttpRequest httpRequest)
        {
            // A zero or negative content length is treated as no body and returns an empty string
            // without touching the input stream.
            if (httpRequest.ContentLength < 1)
            {
                return string.Empty;
            }

            // Reads at most ContentLength bytes from the request stream; the wrapper is disposed
            // once the text has been read.
            using (var segmentStream = new SegmentStream(httpRequest.InputStream, httpRequest.ContentLength, true))
            {
                return segmentStream.ReadToEndAsString();
            }
        }
    }
}
