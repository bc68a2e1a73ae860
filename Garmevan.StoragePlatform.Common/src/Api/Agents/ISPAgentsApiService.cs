/*
 * Declares agent calls: supported versions for an agent type, creating a session (returning a
 * string), fetching a session by id, and an agent's file information.
 */
using Garmevan.StoragePlatform.Common.api.agents;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
    public interface ISPAgentsApiService
    {
        Versions GetSupportedVersions(string agentType);        
        string CreateSession(string agent);               
        HttpSession GetSession(string sessionId);
        AgentFileInfo GetAgent(string agent);
    }
}
