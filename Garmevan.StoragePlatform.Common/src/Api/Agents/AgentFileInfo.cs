/*
 * Bundles file information, a download name and a version into one read-only object; the
 * constructor stores its three arguments unchecked.
 */
using Renvinex.Utilities.FileSystem;
using System;

namespace Garmevan.StoragePlatform.Common.api.agents
{
    public class AgentFileInfo
    {
        public FileInformation FileInfo { get; }
        public string DownloadFilename { get; }
        public Version Version { get; }

        public AgentFileInfo(FileInformation fileInfo, string downloadFilename, Version version)
        {
            FileInfo = fileInfo;
            DownloadFilename = downloadFilename;
            Version = version;
        }
    }
}
