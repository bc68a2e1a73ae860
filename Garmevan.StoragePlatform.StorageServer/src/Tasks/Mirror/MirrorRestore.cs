using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using static Garmevan.StoragePlatform.Common.Globals;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
    /// <summary>
    /// Restores one account's folder from the mirror server. The home server sends the relative
    /// paths of the files it holds (none for a full restore); the mirror answers, through
    /// <see cref="GetAccountDirContents"/>, with every file of its copy of the account that is not
    /// in that list. Both streams use Int64 segments: the request a header "AccountGuid, Count"
    /// and a deflated list of UInt16-prefixed UTF-8 paths; the answer a header "Total" (bytes)
    /// and, per file, a "FileName, LastWriteTime" segment and a content segment.
    /// </summary>
    public class MirrorRestore : Base
    {
        private readonly MirrorRestoreType restoreType;

        public MirrorRestore(string accountGuid) : this(accountGuid, MirrorRestoreType.Full)
        {
        }

        public MirrorRestore(string accountGuid, MirrorRestoreType restoreType)
        {
            this.Logger = NLog.LogManager.GetLogger("MirrorRestore");
            this.LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorReceive;
            this.AccountGuid = accountGuid;
            this.AccountDir = ssFactory.CreateAccountManager().GetAccountDirectory(accountGuid);
            this.restoreType = restoreType;
            this.message = Resources.Mirror_restore;
        }

        /// <summary>
        /// Mirror side: the files of this account's folder that are not among <paramref name="paths"/>
        /// (relative paths, sorted by ordinal comparison), as a readable segmented stream.
        /// </summary>
        public Stream GetAccountDirContents(List<string> paths)
        {
            if (AccountDir == null || !Directory.Exists(AccountDir))
            {
                return new SegmentStream(SegmentHeaderFormat.Double, "Total=0".ToUtf8());
            }

            var files = Storage.FileSystem.GetEntries(AccountDir, ReturnDirectories.None, SearchOption.AllDirectories)
                .Where(file => paths.BinarySearch(RelativePath(file.FullPath), StringComparer.Ordinal) < 0)
                .ToList();

            // The answer is spooled to a temporary file that is deleted when the caller closes it.
            var spoolPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mirrorrestore");
            var spool = new FileStream(spoolPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
            using (var output = new SegmentStream(spool, SegmentHeaderFormat.Double, true))
            {
                output.Write("Total={0}".FormatWith(files.Sum(file => file.Size).ToInvariantString()).ToUtf8());
                foreach (var file in files)
                {
                    output.Write("FileName={0}\r\nLastWriteTime={1}".FormatWith(RelativePath(file.FullPath), file.LastWriteTimeUtc.ToBinary().ToInvariantString()).ToUtf8());
                    // A content segment is its Int64 length and the file's bytes, copied without
                    // holding the file in memory.
                    using (var content = Storage.ReadUncachedFile(file.FullPath))
                    {
                        spool.WriteInt64(content.Length);
                        content.CopyTo(spool);
                    }
                }
            }
            spool.Position = 0;
            return spool;
        }

        private string RelativePath(string fullPath) =>
            fullPath.Substring(AccountDir.Length + 1).Replace(Path.DirectorySeparatorChar, '\\');

        /// <summary>Home side: asks the mirror server for the account's files and writes them into the account folder.</summary>
        public override void Execute()
        {
            var dataService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSDataService>();
            if (dataService == null)
            {
                LogWarn(Resources.Mirror_server_not_available_aborting_mirror_process);
                return;
            }

            if (!activityManager.AccountLogin(activityType, this))
            {
                LogInfo(Resources.Mirror_or_Mirror_Restore_already_in_progress);
                return;
            }

            try
            {
                LogInfo(Resources.Restoring_account_directory_from_MirrorServer_x, SSGlobals.Settings.MirrorIPAndPort);
                Directory.CreateDirectory(AccountDir);
                var present = restoreType == MirrorRestoreType.Sync
                    ? Storage.FileSystem.GetEntries(AccountDir, ReturnDirectories.None, SearchOption.AllDirectories).Select(file => RelativePath(file.FullPath)).ToList()
                    : new List<string>();
                present.Sort(StringComparer.Ordinal);

                var request = new MemoryStream();
                using (var requestSegments = new SegmentStream(request, SegmentHeaderFormat.Double, true))
                {
                    requestSegments.Write("AccountGuid={0}\r\nCount={1}".FormatWith(AccountGuid, present.Count).ToUtf8());
                    var list = new MemoryStream();
                    using (var deflate = list.Deflate(true))
                    {
                        foreach (var path in present)
                        {
                            var bytes = path.ToUtf8();
                            deflate.WriteUInt16((ushort)bytes.Length);
                            deflate.Write(bytes, 0, bytes.Length);
                        }
                    }
                    requestSegments.Write(list.ToArray());
                }
                request.Position = 0;

                using (var answer = new SegmentStream(dataService.GetAccountDirContents(request), SegmentHeaderFormat.Double))
                {
                    if (!answer.MoveToNextSegment())
                    {
                        return;
                    }
                    StartProgress(Conversion.ToLong(answer.ContentsAsString().ToNameValueList()["Total"], 0L));

                    // An empty segment ends the answer.
                    while (!Terminated && answer.MoveToNextSegment() && answer.Length > 0)
                    {
                        var meta = answer.ContentsAsString().ToNameValueList();
                        if (!answer.MoveToNextSegment())
                        {
                            break;
                        }
                        var path = Path.GetFullPath(Path.Combine(AccountDir, meta["FileName"].Replace('\\', Path.DirectorySeparatorChar)));
                        if (!path.StartsWith(Path.GetFullPath(AccountDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            LogWarn("Invalid mirror restore file name: {0}", meta["FileName"]);
                            continue;
                        }
                        using (var file = Storage.CreateFile(path))
                        {
                            answer.CopyTo(file);
                        }
                        if (meta.TryGetValue("LastWriteTime", out var lastWriteTime))
                        {
                            File.SetLastWriteTimeUtc(path, DateTime.FromBinary(Conversion.ToLong(lastWriteTime, 0L)));
                        }
                        dataPosition += answer.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(Resources.Error_during_mirror_restore_e, ex.Message);
                throw;
            }
            finally
            {
                activityManager.AccountLogout(this);
            }
        }
    }
}
