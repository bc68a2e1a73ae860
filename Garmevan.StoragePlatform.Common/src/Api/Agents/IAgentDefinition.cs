/*
 * Describes an agent by type, version, file-name parts and file information, all as read-only
 * properties for implementers to supply.
 */
using Renvinex.Utilities.FileSystem;
using System;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{

    public interface IAgentDefinition
    {
        string AgentType { get; }
        Version AgentVersion { get; }
        string FileExtension { get; }
        string FilenamePrefix { get; }
        string Filename { get; }

        FileInformation FileInfo { get; }

    }
}
