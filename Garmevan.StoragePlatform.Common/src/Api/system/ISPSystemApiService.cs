/*
 * Declares the system service's operations. WebGet and WebPut fix the HTTP verb, UriTemplate gives
 * the path under the service root, and WebHelp carries help text. Invoke, Gc, GetMethods,
 * CallMethod and SaveUpdate carry none of these attributes. Settings can be read whole or by name,
 * and written by name, as a dictionary or as an XML fragment.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common.Api.System
{
    public interface ISPSystemApiService
    {
        [WebHelp(Comment = "Get the all current settings of the service")]
        [WebGet(UriTemplate = "/settings")] // GET /api/system/settings
        Stream GetSettings();

        [WebHelp(Comment = "Get a specific setting of the service")]
        [WebGet(UriTemplate = "/settings/{name}")]
        string GetSetting(string name);

        [WebHelp(Comment = "Set a specific setting of the service")]
        [WebPut(UriTemplate = "/settings/{name}")]
        void SetSetting(string name, string value);

        /// <summary>
        /// This overload and the next declare the same PUT /settings template and differ only in
        /// argument type: a dictionary of name-value pairs here, an XML string below.
        /// </summary>
        [WebHelp(Comment = "Set current settings of the service")]
        [WebPut(UriTemplate = "/settings")]
        void SetSettings(IDictionary<string, string> queryParameters);

        [WebHelp(Comment = "Set current settings of the service")]
        [WebPut(UriTemplate = "/settings")]
        void SetSettings(string xmlFragment);

        [WebHelp(Comment = "Get AccountServer resource information")]
        [WebGet(UriTemplate = "/resources")] // GET /api/system/resources
        Resources GetResources();

        [WebHelp(Comment = "Get AccountServer resource information")]
        [WebGet(UriTemplate = "/resources/bare")]
        string GetResourcesBare();

        string Invoke(CallContext callContext);

        /// <summary>
        /// The two Update overloads are told apart by template. "update" lists files and
        /// "update/{fileName}" takes one file. Unlike the settings templates, these have no leading
        /// slash.
        /// </summary>
        [WebHelp(Comment = "Get a list of files available to update the Server with")]
        [WebGet(UriTemplate = "update")]
        List<string> Update();

        [WebHelp(Comment = "Update the Server with fileName")]
        [WebGet(UriTemplate = "update/{fileName}")] // GET /api/system/update/{fileName}
        string Update(string fileName);

        string Gc();

        IEnumerable<string> GetMethods();

        void CallMethod(string method);

        void SaveUpdate(CallContext callContext, string fileName, Stream inputStream);

        [WebHelp(Comment = "Get a list of installed .Net versions")]
        [WebGet(UriTemplate = "environment/dotnet")]
        List<DotNetVersion> GetDotNetVersions();
    }
}
