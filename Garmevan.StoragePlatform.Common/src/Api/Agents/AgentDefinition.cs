/*
 * Works out an agent's type, version and file extension from its file name, reading the last two
 * hyphen-separated parts. A name with no hyphen raises FormatException, and a last part that is
 * not a valid version makes Version.Parse throw, so the constructor either fills every property or
 * throws.
 */
using System;
using System.IO;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Api.Agents
{
  /// <inheritdoc />
  public class AgentDefinition : IAgentDefinition
  {
    /// <inheritdoc />
    public string AgentType { get; }

    /// <inheritdoc />
    public Version AgentVersion { get; }

    /// <inheritdoc />
    public string FileExtension { get; }

    /// <inheritdoc />
    public string FilenamePrefix { get; }

    /// <inheritdoc />
    public string Filename { get; }

    /// <inheritdoc />
    public FileInformation FileInfo { get; }

    /// <inheritdoc />
    public AgentDefinition(FileInformation fileInformation)
    {
      FileInfo = fileInformation;
      Filename = fileInformation.Name;

      // Taken from the full path without its final extension, so for "foo-weblaunch-1.2.3.exe"
      // this is "foo-weblaunch-1.2.3".
      FilenamePrefix = Path.GetFileNameWithoutExtension(fileInformation.FullPath);

      // Example: "foo-weblaunch-1.2.3.exe" splits into "foo", "weblaunch" and "1.2.3.exe". The
      // last part gives extension "exe" and version 1.2.3, and the one before it gives type
      // "weblaunch".
      string[] splits = Filename.Split('-');
      if (splits.Length < 2)
      {
        throw new FormatException("Agent filename is not in the correct format '" + Filename + "'");
      }

      FileExtension = Path.GetExtension(splits[splits.Length - 1]).TrimStart('.');
      AgentVersion = Version.Parse(Path.GetFileNameWithoutExtension(splits[splits.Length - 1]));
      AgentType = splits[splits.Length - 2];
    }
  }
}
