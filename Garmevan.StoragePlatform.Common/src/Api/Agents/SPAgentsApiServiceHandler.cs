/*
 * Routes agent endpoint requests by their first path level. PUT and POST return false so that they
 * are not handled here. "dynamicrestore" gets a 403, "session" returns a session DTO, and "app"
 * redirects to an app store. Every other level is treated as an agent type, which either returns
 * its version range or streams its newest file. For a download, a conditional check on the file's
 * last write time can end the request without a body. WebLaunch downloads get a generated file
 * name carrying the agent name, the excluded modes, the server and a session id, and a new session
 * is created when the request supplies none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.AspNetCore.Http;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
  /// <inheritdoc />
  public sealed class SPAgentsApiServiceHandler : IRestHandler
  {
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly ISPAgentsApiService _spAgentsApiService;

    /// <summary>
    /// Member names are matched case-insensitively against the "store" query value.
    /// </summary>
    private enum StoreOptions
    {
      GPlay,

      IStore
    }

    /// <constructor />
    public SPAgentsApiServiceHandler(ISPAgentsApiService spAgentsApiService)
    {
      _spAgentsApiService = spAgentsApiService;
    }

    /// <inheritdoc />
    public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
    {
      // Cleared up front so branches that send no body (403, redirect, not-modified) leave none
      // behind.
      httpResponse.ContentType = null;
      httpResponse.OutputStream = null;

      // Read before the method checks, so every request must carry at least one path level.
      var level = httpRequest.RequestLevels[0];
      if (httpRequest.HttpMethod == "PUT")
      {
        return false;
      }

      if (httpRequest.HttpMethod == "POST")
      {
        return false;
      }

      switch (level)
      {
        case "dynamicrestore":
          httpResponse.StatusCode = 403;
          httpResponse.StatusDescription = "The endpoint /api/agent/dynamicrestore has been deprecated, please use /api/agent/instantdata instead";
          _logger.Warn(httpResponse.StatusDescription);
          return true;
        // Must stay before the plain "session" case, which reads a second path level.
        case "session" when httpRequest.RequestLevels.Length <= 1:
          throw new ArgumentException("No session id specified");
        case "session":
        {
          var session = _spAgentsApiService.GetSession(httpRequest.RequestLevels[1]);
          httpResponse.Serialize(session);
          return true;
        }
        case "app":
        {
          // The TryParse result is ignored, so an unparsable value such as "foo" leaves the
          // default GPlay. "istore" gives IStore because case is ignored.
          Enum.TryParse(httpRequest.QueryParams.GetValueOrDefault("store", StoreOptions.GPlay.ToString()), true, out StoreOptions outParam);
          switch (outParam)
          {
            case StoreOptions.GPlay:
              httpResponse.RedirectLocation = Globals.BaseSettings.GooglePlayAppLocation;
              break;
            case StoreOptions.IStore:
              httpResponse.RedirectLocation = Globals.BaseSettings.IStoreAppLocation;
              break;
            // Reached when a numeric string parses to a value outside the two members. For
            // example, store=7 throws here.
            default:
              throw new ArgumentOutOfRangeException();
          }
          return true;
        }
        default:
        {
          // The mapped type, not the raw level, decides the file lookup and the WebLaunch file
          // naming below.
          var agentType = GetAgentType(level, httpRequest);

          // With two levels, only "/<type>/versions" is served, and any other second level returns
          // false. One level, or three or more, falls through to the download.
          if (httpRequest.RequestLevels.Length == 2 && httpRequest.RequestLevels[1] != "versions") return false;
          if (httpRequest.RequestLevels.Length == 2)
          {
            httpResponse.Serialize(_spAgentsApiService.GetSupportedVersions(agentType));
            return true;
          }
          
          var fileInfo = _spAgentsApiService.GetAgent(agentType);
          var agent = fileInfo.FileInfo;

          // When this reports true, the request is finished with no body, because the stream and
          // content type were cleared above.
          if (SPCommsManager.RequestedFileIsOlder(httpRequest, httpResponse, agent.LastWriteTimeUtc))
          {
            return true;
          }

          // Opened read-only with shared read access and a 64 KiB buffer, so concurrent downloads
          // of the same file can proceed.
          httpResponse.OutputStream = new FileStream(agent.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.None);
          httpResponse.ContentType = "application/octet-stream";
          // Compared after mapping, so both the "weblaunch" and "instantdata" levels get a
          // generated name, while "instantdatabmr" uses the stored file name.
          httpResponse.DownloadFileName = "weblaunch".Equals(agentType) ? GetWebLaunchFilename(httpRequest) : fileInfo.DownloadFilename;
          httpResponse.LastModified = agent.LastWriteTimeUtc;
          return true;
        }
      }
    }

    /// <summary>
    /// Example: Agent absent, excludemodes "IDT;XYZ;FSR", no session, server "h:8443". Only the
    /// allowed modes are kept, giving "InstantData_IDT;FSR.h_8443.&lt;new session id&gt;.exe".
    /// </summary>
    private string GetWebLaunchFilename(SPHttpRequest httpRequest)
    {
      var agentname = httpRequest.QueryParams.GetValueOrDefault("Agent", "InstantData");
      if (httpRequest.QueryParams.TryGetValue("excludemodes", out var excludemodes))
      {
        try
        {
          var allowedModes = new[] { "IDP", "IDT", "FSR" };
          // Intersect is case-sensitive, drops duplicates and keeps request order. The joined list
          // has its commas turned into semicolons.
          var filteredModes = excludemodes.Split(';').Intersect(allowedModes).ToCSV().Replace(",", ";");
          if (!string.IsNullOrEmpty(filteredModes))
          {
            agentname = agentname + "_" + filteredModes;
          }
        }
        catch (Exception)
        {
          // Ignore all errors and return the default filename
        }
      }

      if (!httpRequest.QueryParams.TryGetValue("session", out var sessionId))
      {
        // The new session's resource is named after the decorated agent name, for example
        // "/api/agents/InstantData_IDT;FSR".
        sessionId = _spAgentsApiService.CreateSession(agentname);
      }

      // Colons are replaced so a host with a port, such as "h:8443", becomes "h_8443" and fits in
      // a file name.
      var remote = httpRequest.QueryParams.GetValueOrDefault("server", httpRequest.Host).Replace(':', '_');
      return agentname + "." + remote + "." + sessionId + ".exe";
    }

    /// <summary>
    /// The level is compared case-sensitively and the Agent query value case-insensitively.
    /// "weblaunch" with Agent=InstantDataBMR becomes "instantdatabmr". "instantdata" always becomes
    /// "weblaunch", even with that Agent value, because the first check only looks at the literal
    /// "weblaunch".
    /// </summary>
    private static string GetAgentType(string agentType, SPHttpRequest httpRequest)
    {
      var agent = httpRequest.QueryParams.GetValueOrDefault("Agent", "InstantData");
      if ("weblaunch".Equals(agentType) && "instantdatabmr".Equals(agent, StringComparison.InvariantCultureIgnoreCase))
      {
        agentType = "instantdatabmr";
      }

      if ("instantdata".Equals(agentType))
      {
        agentType = "weblaunch";
      }

      return agentType;
    }
  }
}
