/*
 * Client proxy for /api/system/ that reads and writes server settings, lists tunnels and fetches
 * .NET versions. Reads return either the raw body as a string or a ServerResponse built by
 * GetServerResponse. The status-200 variants of the settings calls clear ResponseAsString, so
 * callers keep the text only on error. Write methods call Serialize or SetContentType on the proxy
 * before InitiateRequest. Keep that order, because the request is built with no other reference to
 * the value. Setting names are URL-encoded into the path. Whole-settings writes use PUT, while
 * JObject updates use PATCH.
 */
using System;
using System.IO;
using System.Net;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.api.system
{
  /// <inheritdoc />
  public class SPSystemApiServiceProxy : BaseProxy, ISPSystemApiService
  {
    /// <constructor />
    public SPSystemApiServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) : base("/api/system/", hostName, port, userName, password, useSsl)
    {
    }

    /// <inheritdoc />
    public Stream GetSettings()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public string GetSetting(string name)
    {
      // URL-encoding keeps a name as one path segment. For example, "a b" becomes "a+b".
      using (var request = InitiateRequest("GET", "settings/" + WebUtility.UrlEncode(name)))
      {
        var response = request.GetResponse();
        // Returns null when there is no response, no stream or a zero length. Otherwise it reads
        // exactly ContentLength bytes and decodes them as UTF-8.
        return response == null || response.ContentLength == 0 || response.ResponseStream == null
          ? null
          : response.ResponseStream.ReadBytes((int)response.ContentLength).FromUtf8();
      }
    }

    /// <inheritdoc />
    public string GetSettingsAsString()
    {
      using (var request = InitiateRequest("GET", "settings"))
      {
        var response = request.GetResponse();
        return response == null || response.ContentLength == 0 || response.ResponseStream == null
          ? null
          : response.ResponseStream.ReadBytes((int)response.ContentLength).FromUtf8();
      }
    }

    /// <inheritdoc />
    public ServerResponse GetSettingAsServerResponse(string name)
    {
      using (var request = InitiateRequest("GET", "settings/" + WebUtility.UrlEncode(name)))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public ServerResponse GetSettingsAsServerResponse(string queryString)
    {
      // On 200 the body text is dropped, so callers can treat a non-null ResponseAsString as error
      // detail.
      var result = GetSettings(queryString);
      if (result.StatusCode == 200)
      {
        result.ResponseAsString = null;
      }
      return result;
    }

    /// <inheritdoc />
    public ServerResponse GetSettingsAsServerResponse()
    {
      using (var request = InitiateRequest("GET", "settings"))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    private ServerResponse GetSettings(string queryString)
    {
      // An empty query gives plain "settings", and "a=b" gives "settings?a=b".
      var relativePath = Formatting.IsNullOrEmpty(queryString) ? "settings" : "settings?" + queryString;
      using (var request = InitiateRequest("GET", relativePath))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public ServerResponse SetSettingAsServerResponse(string name, string value)
    {
      // The value is serialized first so the PUT to the named setting carries it.
      Serialize(value);

      using (var request = InitiateRequest("PUT", "settings/" + WebUtility.UrlEncode(name)))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public ServerResponse SetSettingAsServerResponse(string xmlFragment)
    {
      // The fragment is sent as the request stream, marked as text/xml.
      SetContentType("text/xml");

      using (var request = InitiateRequest("PUT", "settings", null, null, xmlFragment.ToStream()))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public void SetSetting(string name, string value)
    {
      Serialize(value);

      using (var request = InitiateRequest("PUT", "settings/" + WebUtility.UrlEncode(name)))
      {
        // The reply is read but its content is discarded.
        request.GetResponse();
      }
    }

    /// <inheritdoc />
    public void SetSettings(System.Collections.Generic.IDictionary<string, string> settings)
    {
      // The whole dictionary is serialized and sent as one PUT to "settings".
      Serialize(settings);

      using (var request = InitiateRequest("PUT", "settings"))
      {
        request.GetResponse();
      }
    }

    /// <inheritdoc />
    public void SetSettings(string xmlFragment)
    {
      SetContentType("text/xml");

      using (var request = InitiateRequest("PUT", "settings", null, null, xmlFragment.ToStream()))
      {
        request.GetResponse();
      }
    }

    /// <inheritdoc />
    public ServerResponse SetSettingsAsServerResponse(JObject settings)
    {
      var result = SetSettingsGetServerResponse(settings);
      // Same convention as the read variant: the body text is kept only when the status is not
      // 200.
      if (result.StatusCode == 200)
      {
        result.ResponseAsString = null;
      }
      return result;
    }

    /// <inheritdoc />
    public ServerResponse GetTunnelsAsServerResponse()
    {
      using (var request = InitiateRequest("GET", "tunnels"))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public ServerResponse GetTunnelsAsServerResponse(string accountGuid)
    {
      // Lists the tunnels of one account, with the guid appended as a path segment.
      using (var request = InitiateRequest("GET", "tunnels/" + accountGuid))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    private ServerResponse SetSettingsGetServerResponse(JObject settings)
    {
      Serialize(settings);

      // Uses PATCH, unlike the PUT used by the other settings writes.
      using (var request = InitiateRequest("PATCH", "settings"))
      {
        var response = request.GetResponse();
        return GetServerResponse(response);
      }
    }

    /// <inheritdoc />
    public Resources GetResources()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public string GetResourcesBare()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public string Invoke(CallContext callContext)
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public System.Collections.Generic.List<string> Update()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public string Update(string fileName)
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public string Gc()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerable<string> GetMethods()
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void CallMethod(string method)
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void SaveUpdate(CallContext callContext, string fileName, System.IO.Stream inputStream)
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc />
    public System.Collections.Generic.List<DotNetVersion> GetDotNetVersions()
    {
      using (var request = InitiateRequest("GET", "environment/dotnet"))
      {
        var response = request.GetResponse();
        // The reply body is deserialized directly into a list of DotNetVersion.
        return response.Deserialize<System.Collections.Generic.List<DotNetVersion>>();
      }
    }

    /// <inheritdoc />
    public SystemInfo GetInfo()
    {
      throw new NotImplementedException();
    }
  }
}
