/*
 * Serves stand-alone agent downloads. It picks the newest loaded definition of a requested type,
 * resolves its file, and reports the supported version range. It also issues and reads WebLaunch
 * sessions. GetSupportedVersions goes through GetAgent, so it throws the same
 * FileNotFoundException when no agent of that type exists. GetSession refreshes a tunnel session's
 * client updates, makes its relative URIs absolute against the current request host, and saves it
 * before returning the DTO.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.api.agents;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.AspNetCore.Http;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;
using Version = System.Version;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
  /// <inheritdoc />
  [Description("Download stand-alone agents")]
  public class SPAgentsApiService : ISPAgentsApiService
  {
    /// <summary>
    /// Reported as the lower bound for every agent type, whatever files are present.
    /// </summary>
    internal static readonly string MinimumAgentVersion = "18.10";
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private ISPSessionManager SessionManager { get; }
    private IAgentDefinitions AgentDefinitions { get; }

    /// <constructor />
    public SPAgentsApiService(ISPSessionManager sessionManager, IAgentDefinitions agentDefinitions)
    {
      _logger.Trace("Class lifetime - creating SPAgentsApiService");
      SessionManager = sessionManager;
      AgentDefinitions = agentDefinitions;
    }

    /// <inheritdoc />
    public AgentFileInfo GetAgent(string agent)
    {
      // The type match ignores case, and ordering uses Version comparison rather than string
      // order, so 1.10 ranks above 1.9.
      var agentDefinition = AgentDefinitions.Load()
                                            .Where(item => agent.Equals(item.AgentType, StringComparison.InvariantCultureIgnoreCase))
                                            .OrderByDescending(item => item.AgentVersion)
                                            .FirstOrDefault();

      if (agentDefinition == null)
      {
        throw new FileNotFoundException(agent);
      }

      // The file is looked up again by name in the same Agents folder, and a null entry raises
      // FileNotFoundException carrying the full path.
      var path = Formatting.CombinePaths(Globals.BaseSettings.SPUpdateSearchPath, "Agents", agentDefinition.Filename);
      var fileInformation = FileSystem.GetEntry(path);
      if (fileInformation == null)
      {
        throw new FileNotFoundException(path);
      }

      return new AgentFileInfo(fileInformation, agentDefinition.Filename, agentDefinition.AgentVersion);
    }

    /// <inheritdoc />
    public Versions GetSupportedVersions(string agentType)
    {
      var agent = GetAgent(agentType);
      // The upper bound is the newest matching file's version, so it changes as soon as a newer
      // file is dropped into the folder.
      return new Versions { MinRequiredVersion = MinimumAgentVersion, MaxAvailableVersion = agent.Version.ToString() };
    }

    /// <inheritdoc />
    public string CreateSession(string agent)
    {
      // Creates a WebLaunch session that lives for 30 days and is bound to the current call
      // context.
      var session = SessionManager.CreateSession(HttpSessionType.WebLaunch, TimeSpan.FromDays(30), Globals.CallContext);
      // Records the download path for the agent. For example, agent "weblaunch" gives
      // "/api/agents/weblaunch".
      session.Resource = "/api/agents/" + agent;
      
      return session.Id.ToString();
    }

    /// <inheritdoc />
    public HttpSession GetSession(string sessionId)
    {
      SPHttpSession session;
      // An unknown or expired id becomes a 404 rather than a null result.
      if (!SessionManager.TryGetSession(sessionId, out session))
      {
        throw new HttpException(404, Formatting.FormatWith("WebLaunch session {0} is invalid or has timed out.", sessionId));
      }

      if (session is SPHttpTunnelSession tunnelSession)
      {
        // Updates are fetched before the URIs are rewritten, so the host prefix is applied to
        // whatever this call fills in.
        UpdateManager.GetClientUpdates(tunnelSession);

        if (!string.IsNullOrEmpty(tunnelSession.ClientUri))
        {
          var callContext = Globals.CallContext;
          tunnelSession.ClientUri = "https://" + callContext.Request.Host + tunnelSession.ClientUri;
          if (!string.IsNullOrEmpty(tunnelSession.JreUri))
          {
            tunnelSession.JreUri = "https://" + callContext.Request.Host + tunnelSession.JreUri;
          }
          if (!string.IsNullOrEmpty(tunnelSession.BrandUri))
          {
            tunnelSession.BrandUri = "https://" + callContext.Request.Host + tunnelSession.BrandUri;
          }
        }

        // Saves the rewritten URIs back to the session store. Non-tunnel sessions skip this and
        // are returned unchanged.
        SessionManager.SaveSession(tunnelSession);
      }

      return session.GetDto();
    }
  }
}
