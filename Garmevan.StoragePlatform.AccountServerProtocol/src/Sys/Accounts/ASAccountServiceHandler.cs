/*
 * REST handler that dispatches on the first request path level: 'commstest' runs a communications
 * test and writes its report as plain text, and any other operation gets a 404.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using System.Text;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Sys.Accounts
{
    public class ASAccountServiceHandler : IRestHandler
    {
        private readonly IASAccountService _accountService;

        public ASAccountServiceHandler(IASAccountService accountService)
        {
            _accountService = accountService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Level 0 is read directly, so the request must have at least one path level.
            string operation = httpRequest.RequestLevels[0];

            if (operation == "commstest")
                httpResponse.Serialize(CommsTest(), "text/plain;");
            else
            {
                // Unknown operations return false after setting the 404 with the path in the
                // description; handled ones return true.
                httpResponse.StatusCode = 404;
                httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                return false;
            }

            return true;
        }

        public virtual string CommsTest()
        {
            // The flag stays raised while a secure admin proxy to the local server's public port
            // is created and disposed.
            _accountService.CommsTestFlag = true;
            var sb = new StringBuilder();

            sb.AppendLine("Testing calls on IASAccountService");

            using (var caProxy =
                SPProxyFactory.Instance.GetProxy<ICommonServerService>("localhost",
                    Globals.BaseSettings.PublicPort,
                    "admin", Globals.BaseSettings.AdminPass, secure: true))
            {
            }
            _accountService.CommsTestFlag = false;
            return sb.ToString();
        }
    }
}
