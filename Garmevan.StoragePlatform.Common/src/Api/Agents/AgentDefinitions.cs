/*
 * Lists the files in the Agents folder under the update search path and builds a definition for
 * each one. The folder is created first when it is absent. Files whose names do not parse are
 * logged at debug level and skipped, so the result may be empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
  /// <inheritdoc />
  public class AgentDefinitions : IAgentDefinitions
  {
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <inheritdoc />
    public IEnumerable<IAgentDefinition> Load()
    {
      var agents = new List<AgentDefinition>();
      var path = Path.Combine(Globals.BaseSettings.SPUpdateSearchPath, "Agents");

      if (!FileSystem.DirectoryExists(path))
      {
        FileSystem.CreateDirectory(path);
      }

      var files = FileSystem.GetEntries(path, ReturnDirectories.No);
      foreach (var file in files)
      {
        try
        {
          agents.Add(new AgentDefinition(file));
        }
        catch (Exception e)
        {
          // Parse failures are swallowed here, so one badly named file never stops the others from
          // loading.
          _logger.Debug(e, "Could not create agent definition for '{0}'", file.FullPath);
        }
      }

      return agents;
    }
  }
}
