/*
 * Handles account requests that arrive through the platform's own REST handler pipeline.
 * HandleRequest first enforces a secure connection and a maximum client protocol version taken
 * from the User-Agent info. It then dispatches on the HTTP method and, for POST, on the first path
 * segment. A POST to deployment records agent deployment logs, any other POST creates a client
 * account, and methods not named in the switch look up account info from query parameters. Missing
 * required fields throw HttpException with status 400 and the BadOperationParam code, and these
 * are not caught here.
 */
using AASP = Garmevan.StoragePlatform.AccountServerProtocol;
using System.IdentityModel.Tokens;
using System.IO;
using NLog;
using System.Net;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Account
{
  /// <summary>
  /// The new Storage Platform endpoint managing access to accounts.
  /// </summary>
  public class ASAccountApiServiceHandler : IRestHandler {
    /// <summary>
    /// Performs the actual account creation, lookup and deployment logging; this handler only
    /// validates input and shapes the HTTP exchange.
    /// </summary>
    private readonly IASAccountApiService accountService;
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public ASAccountApiServiceHandler(IASAccountApiService asAccountApiService) {
      this.accountService = asAccountApiService;
    }

    /// <summary>
    /// Returns true on every path that does not throw; failures are signalled by exceptions, never
    /// by a false result.
    /// </summary>
    public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse) {
      // Cleared first so that a branch which writes no body, such as deployment, does not send
      // content set earlier on the response.
      httpResponse.ContentType = null;
      httpResponse.OutputStream = null;

      // Plain connections fail before any header or body is read.
      if (!callContext.SecureConnection) {
        throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("Require Secure Channel");
      }

      // Missing User-Agent info is only logged and the request proceeds; with no protocol version,
      // the version check below is skipped.
      if (httpRequest.UserAgentInfo == null || httpRequest.UserAgentInfo.InfoString.IsNullOrEmpty()) {
        logger.Warn(callContext.UserName+ "@"+callContext.RemoteAddress+" with request "+ callContext.Request.HttpMethod+" "+ callContext.Request.Path + " did not provide the proper info request properties in the UserAgent HTTP header field");
      }

      int? requestedProtocolVer = httpRequest.UserAgentInfo?.ProtocolVer;
      // Only versions above the maximum are rejected: a client reporting the maximum plus one gets
      // 400 with BadOperationParam, while any version equal to or below it passes.
      if(requestedProtocolVer != null && requestedProtocolVer.Value > Globals.MaxGen3ProtocolVersion) {
        string errorMsg = string.Format(Resources.Only_protocol_versions_up_to_x_are_supported_not_y, Globals.MaxGen3ProtocolVersion, requestedProtocolVer.Value);
        logger.Warn(errorMsg);
        throw new HttpException((int)HttpStatusCode.BadRequest, errorMsg, (int) GWErrorCode.BadOperationParam);
      }

      // The first path segment selects the POST sub-resource; the other branches read it but do
      // not use it.
      string resource = httpRequest.RequestLevels[ 0];
      switch(httpRequest.HttpMethod) {
        case "DELETE":
        case "PUT":
          break;

        case "POST":
          switch(resource) {
            case "deployment":
              // Deployment fields use lower-case names (account, group, createKey), unlike the
              // account creation request below.
              var agentDeployment = httpRequest.Deserialize<dtoAgentDeployment>(); // the deployment	

              if(agentDeployment.account.IsNullOrEmpty()) { throw new HttpException(400, "Parameter account is required", (int)GWErrorCode.BadOperationParam); };
              if(agentDeployment.group.IsNullOrEmpty()) { throw new HttpException(400, "Parameter group is required", (int)GWErrorCode.BadOperationParam); }
              if(agentDeployment.createKey.IsNullOrEmpty()) { throw new HttpException(400, "Parameter createKey is required", (int)GWErrorCode.BadOperationParam); }
              if (agentDeployment.account.IsNullOrEmpty()) { throw new HttpException(400, "Parameter account is required", (int)GWErrorCode.BadOperationParam); }

              accountService.SaveDeploymentLogs(agentDeployment, callContext);
              // Nothing is serialized back; the 201 status alone confirms that the logs were
              // saved.
              httpResponse.StatusCode = (int)HttpStatusCode.Created;  // signalling the "deployment" entity have been logged into the storage platform
              break;
            default: // the "account" content
              if(httpResponse.WillSerializeAsXml(httpRequest.Accept)){ // forcibly blocks all out-dated interfaces.
                httpResponse.StatusCode = (int)HttpStatusCode.NotAcceptable;
                httpResponse.StatusDescription = "The Accept header does not contain a format that is serialisable by the Storage Platform";
                return true;
              }
              // A missing body yields a blank request, and the query parameters are then applied
              // onto it, so required fields may come from the body, the query string or both.
              var requestContent = httpRequest.Deserialize<CreateClientRequest>() ?? new CreateClientRequest();
              requestContent.SetPublicProperties(httpRequest.QueryParams);
              // All five fields must be non-empty after the merge; the first missing one decides
              // the error message.
              if(requestContent.GroupName.IsNullOrEmpty())				{ throw new HttpException(400, "Parameter GroupName is required",		(int)GWErrorCode.BadOperationParam); }
              if(requestContent.GroupKey.IsNullOrEmpty())  { throw new HttpException(400, "Parameter GroupKey is required",		(int)GWErrorCode.BadOperationParam); }
              if(requestContent.AccountName.IsNullOrEmpty()) { throw new HttpException(400, "Parameter AccountName is required", (int)GWErrorCode.BadOperationParam); }
              if(requestContent.Password.IsNullOrEmpty()) { throw new HttpException(400, "Parameter Password is required",		(int)GWErrorCode.BadOperationParam); }
              if(requestContent.EncryptionKey.IsNullOrEmpty()) { throw new HttpException(400, "Parameter EncryptionKey is required", (int)GWErrorCode.BadOperationParam); }
              ClientResponse newClientAccount = accountService.CreateAccount(requestContent, callContext);
              httpResponse.Serialize(newClientAccount, httpRequest.Accept);
              httpResponse.StatusCode = (int)HttpStatusCode.Created;  // signalling the a resource have been created
              // Location is a fixed path, not one built from the newly created account.
              httpResponse.Location = "/api/client/account";
              break;
            }
          break;
        default:
          // Every method not listed above, GET included, lands here. Keys are tested only for
          // presence, so a key with an empty value passes these checks.
          var queryParams = httpRequest.QueryParams;
          if(!queryParams.ContainsKey("group")) 
						{ throw new HttpException(400, "Parameter group is required", (int)GWErrorCode.BadOperationParam); }
					if(!queryParams.ContainsKey("account")) { throw new HttpException(400, "Parameter account is required", (int)GWErrorCode.BadOperationParam);   }
					if(!queryParams.ContainsKey("key"))			{ throw new HttpException(400, "Parameter key is required", (int)GWErrorCode.BadOperationParam); }
					if(!queryParams.ContainsKey("password")) { throw new HttpException(400, "Parameter password is required", (int)GWErrorCode.BadOperationParam); }

          ClientResponse clientAccountOverview = accountService.GetAccountInfo(queryParams["group"], queryParams["account"], queryParams["key"], queryParams["password"], callContext);

          // The reply here is always JSON whatever the Accept header asks for, unlike the account
          // creation branch, which serializes according to Accept.
          httpResponse.Serialize(clientAccountOverview, "application/json");
          break;
      }
       
      return true;
    }
  }
}
