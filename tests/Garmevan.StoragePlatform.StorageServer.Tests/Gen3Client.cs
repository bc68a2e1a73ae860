/*
 * Acts in-process as a Gen3 backup client against the server's tasks. Backup builds an index of
 * the files and converts it into one mount point index plus a layout. It reads back the item ids
 * that index assigned and writes the payload under those ids. It then drives the server in order:
 * an Initialise call with the layout, the index copied into the account's temporary backup folder,
 * the payload call, and a Finalise call whose queued task is run. Call builds each request as raw
 * HTTP bytes over an in-memory connection and sets Globals.CallContext, which the serve actions
 * and Body read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Garmevan.StoragePlatform.StorageServer.Authenticators;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    /// <summary>
    /// The client side of a Gen3 backup: it writes a layout, one mount point index and the payload
    /// of the files, and sends them as the client API's calls hand them to the server's backup
    /// tasks (layout -> BackupInitialise, payload -> Backup, finalise -> queued BackupFinalise).
    /// </summary>
    internal sealed class Gen3Client
    {
        public string AccountGuid { get; private set; }
        public byte[] DataKey { get; private set; }
        public string UserKey { get; private set; }

        public static Gen3Client Create(string userKey, Dictionary<string, string> settings = null)
        {
            // The returned data key is what tests pass to open the account's backup indexes and
            // its data index.
            var (accountGuid, dataKey) = AccountTests.CreateAccount(userKey, 3, settings);
            return new Gen3Client { AccountGuid = accountGuid, DataKey = dataKey, UserKey = userKey };
        }

        public string AccountDir => SSFactory.Instance.CreateAccountManager().GetAccountDirectory(AccountGuid);

        /// <summary>
        /// The index entries, the payload's thumbprint entries and the tests' DataIndex lookups all
        /// use this same thumbprint, so equal bytes always give equal thumbprints.
        /// </summary>
        public static Thumbprint ThumbprintOf(byte[] content) => new Thumbprint(SHA256.HashData(content), 4096, content.Length);

        /// <summary>
        /// Backs up the files (name under C:\ -> content) as a backup of the given date; returns
        /// the id of its mount point index and the item id of each file in it. Unchanged files (as
        /// an incremental backup names the files an earlier backup holds) are listed in the index
        /// and not sent.
        /// </summary>
        public (Guid IndexId, Dictionary<string, int> ItemIds) Backup(DateTime date, IDictionary<string, byte[]> files, IDictionary<string, byte[]> unchanged = null)
        {
            // Each call works in its own folder under the fixture root, so several backups, even
            // of one account, share no client files.
            string work = Path.Combine(ServerFixture.Root, "client-" + Guid.NewGuid().ToString("N"));
            string backups = Path.Combine(work, "Backups");
            Directory.CreateDirectory(backups);
            // A fresh random 32-byte payload key encrypts the client index, the mount point index
            // and the payload of this backup only.
            byte[] payloadKey = RandomNumberGenerator.GetBytes(32);

            // The client's index of the files, exported as a gen3 mount point index.
            var entries = new List<IndexMetaEntry> { Entry(@"C:", new DirectoryEntry(), date) };
            // Every sent file is a FullFileEntry. Unchanged files become UnchangedFileEntry items,
            // which are listed in the index but get no payload below.
            entries.AddRange(files.Select(f => Entry(@"C:\" + f.Key, new FullFileEntry { Thumbprint = ThumbprintOf(f.Value) }, date)));
            entries.AddRange((unchanged ?? new Dictionary<string, byte[]>()).Select(f => Entry(@"C:\" + f.Key, new UnchangedFileEntry { Thumbprint = ThumbprintOf(f.Value) }, date)));
            string gen2Path = Path.Combine(backups, date.ToFileName() + ".index");
            // Writes pass through Compress and then AES-CBC, so the file holds the compressed
            // index encrypted under the payload key.
            using (var stream = Storage.CreateFile(gen2Path).EncryptWithAesCBC(payloadKey).Buffer().Compress().Buffer())
            {
                Index.SaveToClientStream(entries, Index.INDEX_VERSION_V3, stream);
            }

            string folder = Path.Combine(backups, date.ToFileName());
            Directory.CreateDirectory(folder);
            var keyTable = new KeyTable(payloadKey);
            // The key table holds the payload key and is given the SHA-256 of the UTF-8 user key
            // through AddEncryptedKey.
            keyTable.AddEncryptedKey(SHA256.HashData(Encoding.UTF8.GetBytes(UserKey)));
            var layout = new BackupLayout(BackupLayout.LAYOUT_VERSION_ESE) { AccountGuid = new Guid(AccountGuid), BackupDate = date, KeyTable = keyTable };
            layout.MountTable = new MountTable(layout.Version);
            var helper = new IndexTreeHelper(NLog.LogManager.GetCurrentClassLogger());
            var mapKeys = helper.GetIndexMapKeys();
            var header = new IndexHeader
            {
                AccountGuid = layout.AccountGuid,
                BackupDate = date,
                Comparator = "filename",
                OS = "Windows",
                DataFormats = helper.GetDataFormats(),
                MapKeys = mapKeys,
                BackupSetInfos = helper.GetBackupSetInfos(layout),
                ExtraMap = helper.GetIndexHeaderExtraMap(mapKeys),
            };
            // Export reads the index just written at gen2Path and calls the mount point callback,
            // which saves the mount point index into the date folder under the layout. The
            // thumbprint mapper is given an empty map, so no thumbprint is replaced.
            IndexTree.CreateRoot().Export(gen2Path, payloadKey,
                (metaEntry, cached) => IndexMetaEntry.ConvertLegacyExtraDataToIndexMap(metaEntry.ExtraData, metaEntry.Entry?.LastModifiedSafe, mapKeys, cached),
                mountPoint => mountPoint.SaveToFile(folder, layout, header, new ConvertedThumbprintMapper(new Dictionary<Thumbprint, Thumbprint>()), new byte[65536]),
                null);
            // Single throws unless the export left exactly one mount point in the layout's mount
            // table.
            Guid indexId = layout.MountTable.Single().IndexId;
            string indexPath = Path.Combine(folder, indexId + ".index");
            var layoutBytes = new MemoryStream();
            layout.SaveToStream(layoutBytes);

            // The payload: each file's chunks and its thumbprint under the item id the index gave it.
            var itemIds = new Dictionary<Thumbprint, int>();
            // Reads the mount point index back to learn the item id it gave each file. The map is
            // keyed by thumbprint, so files with equal content end up sharing one item id.
            using (var indexStream = Index.GetStreamForClientFile(indexPath, payloadKey))
            {
                foreach (var metaEntry in Index.GetEntriesFromClientStream(indexStream, layout, indexId, out _))
                {
                    if (metaEntry.Entry is LogicalFileEntry file)
                        itemIds[file.Thumbprint] = file.ItemId;
                }
            }

            var payload = new MemoryStream();
            using (var writer = new PayloadWriter(payload, true, indexId, payloadKey))
            {
                // Only the sent files are written, in ascending item id order; unchanged files get
                // no entry in the payload.
                foreach (var file in files.Select(f => (Thumbprint: ThumbprintOf(f.Value), Content: f.Value)).OrderBy(f => itemIds[f.Thumbprint]))
                {
                    // The flag marks files whose length is no larger than the server's
                    // SmallFileThreshold setting.
                    Stream entryStream = writer.AddFullEntry(itemIds[file.Thumbprint], file.Content.Length <= SSGlobals.Settings.SmallFileThreshold);
                    using (var chunks = new ChunkedCompressionStreamGen3(entryStream, payloadKey, null, true))
                    {
                        chunks.Write(file.Content, 0, file.Content.Length);
                    }
                    // The using block closes the chunk stream before EntryDone, so the entry's
                    // data is complete when the entry is ended. The thumbprint entry then follows
                    // that data.
                    writer.EntryDone();
                    writer.AddThumbprintEntry(file.Thumbprint);
                }
            }

            string dateName = date.ToFileName();
            // The layout bytes are the Initialise request body, which Body limits to the request's
            // Content-Length.
            Call("PUT", $"backups/{dateName}/layout?State=Initialise", layoutBytes.ToArray(), () =>
            {
                using (var task = new BackupInitialise(new Guid(AccountGuid), date, Globals.CallContext.Request.QueryParams, Body()))
                    task.Execute();
            });
            // The index upload, stored as the client API stores it for the backup tasks.
            File.Copy(indexPath, Path.Combine(AccountDir, "Temp", "Backups", dateName, indexId + ".index.ToAdd"));
            string answer = Call("PATCH", $"backups/{dateName}/{indexId}/files", payload.ToArray(), () =>
            {
                var request = Globals.CallContext.Request;
                // The Backup task writes its answer through the call's response, which ends up in
                // the connection's Written bytes that Call returns.
                using (var task = new Tasks.Gen3.Backup.Backup(new Guid(AccountGuid), date, indexId.ToString(), request.QueryParams, Globals.CallContext.Response))
                    task.Execute();
            });
            Assert.StartsWith("HTTP/1.1 200", answer);

            Guid finaliseTask = Guid.Empty;
            // The same layout bytes are sent again, now with State=Finalise. This time
            // BackupInitialise hands out the id of a queued BackupFinalise task, which is run
            // next.
            Call("PUT", $"backups/{dateName}/layout?State=Finalise", layoutBytes.ToArray(), () =>
            {
                using (var task = new BackupInitialise(new Guid(AccountGuid), date, Globals.CallContext.Request.QueryParams, Body()))
                {
                    task.Execute();
                    finaliseTask = task.BackupFinaliseTaskId;
                }
            });
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueue(finaliseTask));
            // Any further tasks queued for the account are then run until its queue is idle, so
            // callers see the finished backup.
            ServerFixture.RunQueueUntilIdle(AccountGuid);
            return (indexId, files.ToDictionary(f => f.Key, f => itemIds[ThumbprintOf(f.Value)]));
        }

        /// <summary>
        /// One authenticated call of the client over a connection of this machine: the request is
        /// read as the comms manager reads it, the account authenticated by the client
        /// authenticator in a session of the session manager; returns what the server wrote back.
        /// </summary>
        internal string Call(string method, string path, byte[] body, Action serve)
        {
            // The Basic credentials are the account guid and the user key joined by a colon, then
            // Base64-encoded.
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(AccountGuid + ":" + UserKey));
            // Content-Length has to equal the body length, because the parsed request and Body
            // read exactly that many bytes of the body.
            byte[] head = Encoding.ASCII.GetBytes($"{method} /api/client/{path} HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: Test/1.0\r\n" +
                $"Authorization: Basic {credentials}\r\nContent-Length: {body.Length}\r\n\r\n");
            var connection = new Connection(head.Concat(body).ToArray());
            var request = SPHttpRequest.Read(connection);
            var callContext = new CallContext { Request = request, Response = new SPHttpResponse(connection, request), SecureConnection = true, RemoteAddressWithPort = "127.0.0.1:50000" };
            // Globals.CallContext is shared state: the serve action and Body read the current call
            // from it, so it is set before them, and each Call replaces it.
            Globals.CallContext = callContext;
            Assert.True(new BackupClientSessionAuthentication(SSFactory.Instance).Authenticate(callContext));
            callContext.Session = SSFactory.Instance.CreateSessionManager().CreateSession(HttpSessionType.Fixed, TimeSpan.FromMinutes(30), callContext);
            serve();
            // The answer is everything the server wrote to the connection, status line included,
            // which is why callers check the "HTTP/1.1 200" prefix.
            return Encoding.UTF8.GetString(connection.Written.ToArray());
        }

        private static Stream Body() => new SegmentStream(Globals.CallContext.Request.InputStream, Globals.CallContext.Request.ContentLength, true);

        private static IndexMetaEntry Entry(string path, IndexEntry entry, DateTime date)
        {
            // The path hash is the MD5 of the UTF-8 path, and every entry gets the backup date as
            // its modification time.
            entry.PathHash = MD5.HashData(Encoding.UTF8.GetBytes(path));
            entry.LastModified = date;
            return new IndexMetaEntry { PathData = path, Entry = entry };
        }

        /// <summary>A connection whose client side has sent the given bytes; what the server writes is kept.</summary>
        private sealed class Connection : Stream
        {
            private readonly MemoryStream sent;

            public Connection(byte[] sent)
            {
                this.sent = new MemoryStream(sent);
            }

            public MemoryStream Written { get; } = new MemoryStream();

            public override int Read(byte[] buffer, int offset, int count) => sent.Read(buffer, offset, count);

            public override void Write(byte[] buffer, int offset, int count) => Written.Write(buffer, offset, count);

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            /// <summary>
            /// The connection is not seekable, so Length, Position, Seek and SetLength all throw.
            /// </summary>
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
