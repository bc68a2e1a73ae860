/*
 * Serves deployment HTTP requests through IDeployService. A POST body carries a deployment
 * template, and the matching installer is returned as a redirect under /deploy/. Any other method
 * reads format, edition and platform from the request path levels, defaulting to msi, DL and 64.
 * It then returns default settings, streams the SP package, creates an account and builds a custom
 * MSI, or redirects to a prebuilt package. HandleRequest always returns true and reports outcomes
 * through status codes.
 */
using System;
using System.IO;
using Garmevan.ClientDeployment;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Deploy
{
    public class ASDeployApiServiceHandler: IRestHandler
    {
        private IDeployService AsDeployApiService { get; }

        public ASDeployApiServiceHandler(IDeployService asDeployApiService)
        {
            AsDeployApiService = asDeployApiService;
        }

        /// <summary>
        /// Content type and output stream are cleared first, so only the branch that streams a file
        /// sets them. Every other branch answers with a status code, a redirect or a serialized
        /// object.
        /// </summary>
        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            switch (httpRequest.HttpMethod)
            {
                case "POST":
                    const string bodyNotProvided = "dtoDeploymentTemplate not provided";
                    // The body is read with the request's own content type. A null result is
                    // treated as a missing template and answered with 400.
                    var template = httpRequest.Deserialize<dtoDeploymentTemplate>(httpRequest.ContentType);
                    if (template == null)
                    {
                        httpResponse.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                        httpResponse.StatusDescription = bodyNotProvided;
                        break;
                    }

                    var fileName = AsDeployApiService.GetInstaller(template);
                    if (!fileName.IsNullOrEmpty())
                    {
                        // The service returns a bare file name, so the redirect adds the /deploy/
                        // prefix.
                        httpResponse.RedirectLocation = "/deploy/" + fileName;
                        httpResponse.StatusCode = (int)System.Net.HttpStatusCode.Redirect;
                        httpResponse.KeepAlive = false;
                    }
                    else
                    {
                        httpResponse.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                        httpResponse.StatusDescription = "File Not Found";
                    }

                    break;

                // Path levels override the defaults in order; for example, levels ["deb", "DL",
                // "32"] give format deb, edition DL and platform 32.
                default:

                    var format = "msi";
                    var edition = "DL";
                    var platform = "64";
                    if (httpRequest.RequestLevels.Length > 0)
                        format = httpRequest.RequestLevels[0];
                    if (httpRequest.RequestLevels.Length > 1)
                        edition = httpRequest.RequestLevels[1];
                    if (httpRequest.RequestLevels.Length > 2)
                        platform = httpRequest.RequestLevels[2];

                    switch (format)
                    {
                        case "defaults":

                            httpResponse.Serialize(new Deployment(true), httpRequest.Accept);
                            break;

                        case "spexe":

                            var updates = ASGlobals.Settings.SPUpdateSearchPath; // get the SP binaries from here
                            // The SP package name embeds the server's own version, so only the
                            // package matching this server version is served.
                            var fileNameTemplate = "RenvinexBackupPro-SP-" + Globals.Version + ".msi";
                            var filePath = Formatting.CombinePath(updates, fileNameTemplate);
                            var file = new FileInfo(filePath);
                            if (!file.Exists)
                            {
                                httpResponse.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                                break;
                            }

                            var fileUpdateTime = file.LastWriteTimeUtc;

                            // The request ends here when RequestedFileIsOlder returns true for the
                            // file's UTC write time; otherwise the file is streamed with that time
                            // as LastModified.
                            if (SPCommsManager.RequestedFileIsOlder(httpRequest, httpResponse, fileUpdateTime))
                                break;

                            httpResponse.OutputStream = Renvinex.Utilities.Storage.ReadUncachedFile(file.FullName);
                            httpResponse.ContentType = Renvinex.Utilities.Storage.GetMimeType("msi");
                            httpResponse.LastModified = fileUpdateTime;
                            httpResponse.KeepAlive = false;
                            break;

                        case "msi":
                            Deployment settings = null;
                            if (httpRequest.HttpMethod == "POST" && httpRequest.ContentType.StartsWith("text/xml") && httpRequest.ContentLength > 0)
                            {
                                settings = httpRequest.DeserializeFromXml<Deployment>();
                                if (httpRequest.RequestLevels.Length < 2)
                                    edition = settings.EditionAsString;
                                if (httpRequest.RequestLevels.Length < 3)
                                    platform = settings.OSPlatformAsString;
                            }

                            // The account is created before the build, so a new or existing GUID
                            // is in QueryParams when BuildMsi names the package. Edition DL means
                            // Lite, and anything else means Enterprise.
                            AsDeployApiService.CreateAccount(
                                Comparison.SameText(edition, "DL")
                                    ? ClientType.Lite
                                    : ClientType.Enterprise, httpRequest.QueryParams);

                            var resultFileName = AsDeployApiService.BuildMsi(Globals.CallContext, edition, platform,
                                 httpRequest.QueryParams, settings);

                            httpResponse.RedirectLocation = "/deploy/" + resultFileName;
                            httpResponse.StatusCode = (int)System.Net.HttpStatusCode.Redirect;
                            httpResponse.KeepAlive = false;
                            break;

                        default:

                            // For rpm and deb packages, platform "32" is translated to "i386"
                            // before the file search.
                            if (Comparison.SameText(format, "rpm") || Comparison.SameText(format, "deb"))
                                if (platform == "32") // For compatibility with rest of C# software that refers to 32-bit as '32'
                                    platform = "i386";
                            var createdFileName = AsDeployApiService.GetInstaller(format, edition, platform);
                            if (!createdFileName.IsNullOrEmpty())
                            {
                                // GetInstaller returns a wwwroot-relative path with file-system
                                // separators, so backslashes are changed to slashes for the URL.
                                httpResponse.RedirectLocation = createdFileName.Replace('\\', '/');
                                httpResponse.StatusCode = (int)System.Net.HttpStatusCode.Redirect;
                                httpResponse.KeepAlive = false;
                            }
                            else
                            {
                                httpResponse.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                                httpResponse.StatusDescription = "File Not Found";
                            }
                            break;
                    }
                    break;
            }

            return true;
        }
    }
}
