/*
 * Supplies a sequence of agent definitions through one Load call.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
    public interface IAgentDefinitions
    {
        IEnumerable<IAgentDefinition> Load();
    }
}
