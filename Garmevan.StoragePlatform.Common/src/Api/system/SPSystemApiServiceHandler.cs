/*
 * Routes /api/system requests by the first path level and passes them to the system API service,
 * writing the result into the response. The first level picks the area, and the second,
 * URL-decoded, is its argument, such as a setting name, an update file or a call name. A path
 * outside the six known areas returns false before any access check, so another handler can take
 * it. A known area requested by anyone but a top-level admin gets 403 and counts as handled.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.Linq;
using global::System.Net;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.Common.Api.System
{
    /// <summary>
    /// Serves /api/system for a top-level admin: settings (GET, PUT, PATCH), resources, server
    /// updates (list, install, upload), gc, the calls that take no value, and the .NET versions.
    /// Returns false for a path it does not serve, so that a server's handler can serve it.
    /// </summary>
    public class SPSystemApiServiceHandler : IRestHandler
    {
        private readonly ISPSystemApiService systemApiService;

        public SPSystemApiServiceHandler(ISPSystemApiService systemApiService)
        {
            this.systemApiService = systemApiService;
        }

        public virtual bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            string[] levels = httpRequest.RequestLevels;
            // The route is lowercased, so "Settings" and "settings" match; an empty path gives an
            // empty route, which IsRoute refuses.
            string route = levels.Length > 0 ? levels[0].ToLowerInvariant() : string.Empty;
            // The argument is decoded once here, so "a%20b" reaches the service as "a b".
            string argument = levels.Length > 1 ? WebUtility.UrlDecode(levels[1]) : null;
            if (!IsRoute(route))
            {
                return false;
            }

            // This is checked only after IsRoute, so this handler answers 403 only for its own
            // routes.
            if (!callContext.TopLevelAdmin)
            {
                httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                return true;
            }

            switch (route)
            {
                case "settings":
                    HandleSettings(httpRequest, httpResponse, argument);
                    return true;
                case "resources":
                    // /resources/bare answers name=value lines as plain text; any other argument
                    // gets the resources in the requested format.
                    if ("bare".Equals(argument, StringComparison.OrdinalIgnoreCase))
                        httpResponse.Serialize(systemApiService.GetResourcesBare(), "text/plain");
                    else
                        httpResponse.Serialize(systemApiService.GetResources(), httpRequest.Accept);
                    return true;
                case "update":
                    // PUT with a file name stores the uploaded body and answers 201; any other
                    // method with a name installs that update, and without a name lists the
                    // updates.
                    if (httpRequest.HttpMethod == "PUT" && argument != null)
                    {
                        systemApiService.SaveUpdate(callContext, argument, httpRequest.InputStream);
                        httpResponse.StatusCode = (int)HttpStatusCode.Created;
                    }
                    else if (argument != null)
                        httpResponse.Serialize(systemApiService.Update(argument), httpRequest.Accept);
                    else
                        httpResponse.Serialize(systemApiService.Update(), httpRequest.Accept);
                    return true;
                case "gc":
                    httpResponse.Serialize(systemApiService.Gc(), httpRequest.Accept);
                    return true;
                case "methods":
                    // Without an argument this lists the calls that take no value; with one,
                    // Invoke reads the call name from the request levels of the call context and
                    // runs it.
                    if (argument == null)
                        httpResponse.Serialize(systemApiService.GetMethods().ToList(), httpRequest.Accept);
                    else
                        httpResponse.Serialize(systemApiService.Invoke(callContext), httpRequest.Accept);
                    return true;
                case "environment":
                    // Only /environment/dotnet is served; any other argument returns false even
                    // though the admin check has passed.
                    if (!"dotnet".Equals(argument, StringComparison.OrdinalIgnoreCase))
                        return false;
                    httpResponse.Serialize(systemApiService.GetDotNetVersions(), httpRequest.Accept);
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsRoute(string route)
        {
            // This must name the same routes as the switch in HandleRequest, since it decides both
            // whether the request is claimed and whether the admin check runs.
            switch (route)
            {
                case "settings":
                case "resources":
                case "update":
                case "gc":
                case "methods":
                case "environment":
                    return true;
                default:
                    return false;
            }
        }

        private void HandleSettings(SPHttpRequest httpRequest, SPHttpResponse httpResponse, string name)
        {
            switch (httpRequest.HttpMethod)
            {
                case "GET":
                    // No name returns the whole settings file as XML; a name returns one value,
                    // and GetSetting giving null for an unknown name leads to 404 with a
                    // description.
                    if (name == null)
                    {
                        httpResponse.OutputStream = systemApiService.GetSettings();
                        httpResponse.ContentType = "text/xml; charset=utf-8";
                    }
                    else
                    {
                        string value = systemApiService.GetSetting(name);
                        if (value == null)
                        {
                            httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                            httpResponse.StatusDescription = "Unknown setting " + name;
                        }
                        else
                        {
                            httpResponse.Serialize(value, httpRequest.Accept);
                        }
                    }

                    break;
                case "PUT":
                    if (name != null)
                        systemApiService.SetSetting(name, httpRequest.Deserialize<string>());
                    else
                    {
                        // A dictionary comes as its data contract; anything else is a fragment of
                        // the settings file.
                        string body = new StreamReader(httpRequest.InputStream).ReadToEnd();
                        // DataContractSerializer names a serialized Dictionary<string, string>
                        // ArrayOfKeyValueOfstringstring, so a body containing that text is read as
                        // a dictionary and each pair is set by name.
                        if (body.Contains("ArrayOfKeyValueOfstringstring"))
                        {
                            using (var reader = new StringReader(body))
                            using (var xml = global::System.Xml.XmlReader.Create(reader))
                            {
                                systemApiService.SetSettings((Dictionary<string, string>)new global::System.Runtime.Serialization.DataContractSerializer(typeof(Dictionary<string, string>)).ReadObject(xml));
                            }
                        }
                        else
                        {
                            systemApiService.SetSettings(body);
                        }
                    }

                    break;
                case "PATCH":
                    // Each property of the JSON object sets the setting of the same name;
                    // JToken.ToString gives the text of the value, so {"A": 5} sets A to "5".
                    JObject patch = httpRequest.Deserialize<JObject>("application/json");
                    systemApiService.SetSettings(patch.Properties().ToDictionary(p => p.Name, p => p.Value.ToString()));
                    break;
                default:
                    // Any method other than GET, PUT and PATCH on /settings gets 405.
                    httpResponse.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                    break;
            }
        }
    }
}
