/*
 * Answers calls to the retired task endpoint with a 404 status and a Location header pointing to
 * api/task/Queue on the same host. The body is a text message naming that address and its Swagger
 * page, serialized in the format the request's Accept value asks for.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.tasks
{
    public class SSTaskApiServiceHandler : IRestHandler
    {
        #region Abstract methods
        public bool HandleRequest(Common.CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // This call is deprecated. Point the caller to the new API

            var newApiLocation = "https://{0}/api/task/Queue".FormatWith(httpRequest.Host);
            var swaggerDocs = "https://{0}/api/swagger/index#/Queue".FormatWith(httpRequest.Host);

            httpResponse.StatusCode = 404; // HttpStatusCode.NotFound;
            httpResponse.Location = newApiLocation;

            var message = 
                 ("The Task API has been moved to:\r\n"
                + "{0} \r\n"
                + "For documentation, please refer to {1} \r\n")
                .FormatWith(newApiLocation, swaggerDocs);
            
            httpResponse.Serialize(message, httpRequest.Accept);

            // The response is fully set above, so true is returned for every request.
            return true;
        }
        #endregion
    }
}
