using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.client
{
    /// <summary>
    /// The Gen3 client API of the storage server: sessions, the transport key, and the layout,
    /// index and payload uploads of a backup, each run through the backup tasks of this server.
    /// The caller is the authenticated account (CallContext), whose data key the client
    /// authentication has left in SSGlobals.DataKeyCache.
    /// </summary>
    public class SSClientApiService : ISSClientApiService
    {
        private readonly ISSFactory ssFactory;
        private readonly ISPSessionManager sessionManager;

        public SSClientApiService(ISSFactory ssFactory, ISPSessionManager sessionManager)
        {
            this.ssFactory = ssFactory;
            this.sessionManager = sessionManager;
        }

        public bool CommsTestFlag { get; set; }

        public HttpSession CreateSession(CallContext callContext, TimeSpan timeToLive, HttpSessionType sessionType)
        {
            return sessionManager.CreateSession(sessionType, timeToLive, callContext).GetDto();
        }

        public bool CloseSession(string sessionId)
        {
            if (!sessionManager.TryGetSession(sessionId, out SPHttpSession session))
                return false;

            // A restore agent serving this session ends with it; its dispose deletes the session
            // itself, so the session found here is closed whatever DeleteSession answers.
            (session.Context as RestoreAgent)?.Done(true);
            sessionManager.DeleteSession(session);
            return true;
        }

        public string GetTransportKey(Guid accountGuid, DateTime backupDate, byte[] dataKey)
        {
            return CryptoUtils.CalcTransportKey(accountGuid, backupDate, dataKey).ToHex();
        }

        public void SaveBackupLayoutFile(Guid accountGuid, DateTime backupDate, byte[] dataKey, Dictionary<string, string> queryParams, Stream layoutStream)
        {
            using (var task = new BackupInitialise(accountGuid, backupDate, queryParams, layoutStream))
            {
                task.Execute();
            }
        }

        /// <summary>
        /// Stores the index of one mount point beside the backup's layout, as the pending index
        /// that BackupInitialise and BackupFinalise look for.
        /// </summary>
        public void SaveBackupIndexFile(Guid accountGuid, DateTime backupDate, string indexId, byte[] dataKey, Stream indexStream, Dictionary<string, string> queryParams)
        {
            if (!Guid.TryParse(indexId, out Guid indexGuid))
                throw new HttpException(400, "Index Id is not a valid GUID: " + indexId);

            string recvDir = Formatting.CombinePaths(GetAccountDir(accountGuid), "Temp", "Backups", backupDate.ToFileName());
            if (!File.Exists(Formatting.CombinePath(recvDir, backupDate.ToFileName() + ".layout")))
                throw new HttpException(403, "There is no layout file for backup " + backupDate.ToFileName());

            string indexPath = Formatting.CombinePath(recvDir, indexGuid + ".index.ToAdd");
            string tempPath = indexPath + "." + Guid.NewGuid() + ".temp";
            using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            {
                indexStream.CopyTo(file);
            }
            File.Move(tempPath, indexPath, true);
        }

        /// <summary>
        /// Receives the payload of one index. The backup task reads the request body and answers
        /// the client itself over the response of the current call.
        /// </summary>
        public void ProcessPayload(Guid accountGuid, DateTime backupDate, string indexId, Dictionary<string, string> queryParams, Stream payloadStream)
        {
            using (var task = new Backup(accountGuid, backupDate, indexId, queryParams, Globals.CallContext.Response))
            {
                task.Execute();
            }
        }

        /// <summary>
        /// Opens the stored data of a file by its thumbprint; the account's data index stays open
        /// until the returned stream is closed.
        /// </summary>
        public Stream GetFileByThumbprint(byte[] thumbprint, byte[] dataKey)
        {
            string accountGuid = Globals.CallContext.UserName;
            DataIndex dataIndex = DataIndex.GetIndex(GetAccountDir(accountGuid), dataKey);
            try
            {
                InstanceEntry entry = dataIndex.GetEntry(new Thumbprint(thumbprint));
                if (entry == null)
                    throw new HttpException(404, "File not found: " + thumbprint.ToHex());

                var dataFile = new DataFileGen3(dataIndex, entry, System.Threading.CancellationToken.None);
                return new IndexOwnedStream(dataFile.GetResultingDataStream(), dataIndex);
            }
            catch
            {
                dataIndex.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the restore agent of a restore or InstantData session, starting it on the first
        /// request of that session.
        /// </summary>
        public RestoreAgent GetRestoreAgent(CallContext callContext, Dictionary<string, string> queryParams)
        {
            SPHttpSession session = callContext.Session;
            if (session == null)
                throw new HttpException(403, "Data chunks can only be requested in a restore session");

            lock (session)
            {
                if (session.Context is RestoreAgent agent)
                    return agent;

                if (!SSGlobals.DataKeyCache.TryGetValue(callContext.UserName, out byte[] dataKey))
                    throw new HttpException(401, "The data key of the account is not available");

                RestoreType restoreType = session.SessionType == HttpSessionType.InstantData ? RestoreType.InstantDataService : RestoreType.TemporaryRestore;
                if (queryParams.TryGetValue("restoretype", out string requested) && Enum.TryParse(requested, true, out RestoreType parsed))
                    restoreType = parsed;

                agent = new RestoreAgent(callContext.UserName, dataKey, session, restoreType, null, (int)session.SessionTtl.TotalMinutes, queryParams.GetValueOrDefault("total", -1L));
                session.Context = agent;
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    using (agent)
                    {
                        agent.Execute();
                    }
                }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
                return agent;
            }
        }

        private string GetAccountDir(Guid accountGuid)
        {
            return GetAccountDir(accountGuid.ToString());
        }

        private string GetAccountDir(string accountGuid)
        {
            return ssFactory.CreateAccountManager().GetAccountDirectory(accountGuid);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A data stream that releases the data index it was read through when it is closed.
        /// </summary>
        private sealed class IndexOwnedStream : WrapperStream
        {
            private DataIndex dataIndex;

            public IndexOwnedStream(Stream innerStream, DataIndex dataIndex) : base(innerStream, false)
            {
                this.dataIndex = dataIndex;
            }

            public override void Close()
            {
                try
                {
                    base.Close();
                }
                finally
                {
                    dataIndex?.Dispose();
                    dataIndex = null;
                }
            }
        }
    }
}
