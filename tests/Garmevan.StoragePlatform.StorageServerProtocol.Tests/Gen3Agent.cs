/*
 * Plays a Gen3 backup agent against a running server. Create registers an account whose settings
 * carry the data key wrapped in the user key. Backup builds a backup in a temporary folder and
 * uploads it through the client API in one write session. Order matters: the client index is
 * exported as one mount point index before the payload is written, because payload entries use the
 * item ids that the export assigned. A fresh payload key encrypts each backup, and the temporary
 * folder is deleted whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.client;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>
    /// A Gen3 backup agent of a running server: its account is made through /sys/accounts as the
    /// account server makes it; a backup writes a layout, one mount point index and the payload of
    /// the files and sends them through the client API proxy (SSClientApiServiceProxy).
    /// </summary>
    internal sealed class Gen3Agent
    {
        public string AccountGuid { get; private set; }
        public byte[] DataKey { get; private set; }
        public string UserKey { get; private set; }
        public int Port { get; private set; }

        /// <summary>Makes the account on the server: its settings with a FixedKey that wraps a new data key in the user key.</summary>
        public static Gen3Agent Create(RunningServer server, string userKey, int generation = 3)
        {
            RunningServer.UseClientSettings();
            string accountGuid = Guid.NewGuid().ToString();
            // A fresh 32-byte data key per account, kept on the agent so that Backup can check the
            // server's transport key against it.
            byte[] dataKey = RandomNumberGenerator.GetBytes(32);
            // Setting names are looked up without regard to case.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "AccountGuid", accountGuid },
                { "AccountName", "account-" + accountGuid.Substring(0, 8) },
                { "AccountGroup", "group" },
                { "Active", "True" },
                { "BackupEnabled", "True" },
                { "Generation", generation.ToString() },
                { "FixedKey", SPUtils.GetFixedKey(accountGuid, Encoding.UTF8.GetBytes(userKey), dataKey) }
            };
            var accounts = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
            // The user key goes along with the settings; any response other than OK fails the
            // test.
            Assert.Equal(SPResponseCode.OK, accounts.UpdateAccountSettings(settings, Encoding.UTF8.GetBytes(userKey)));
            return new Gen3Agent { AccountGuid = accountGuid, DataKey = dataKey, UserKey = userKey, Port = server.Port };
        }

        /// <summary>
        /// Each call makes a new proxy, authenticated by account GUID and user key.
        /// </summary>
        public SSClientApiServiceProxy Client() => new SSClientApiServiceProxy("127.0.0.1", Port, AccountGuid, UserKey, true);

        /// <summary>
        /// A thumbprint is the content's SHA-256 plus its length, so equal content always gives an
        /// equal thumbprint.
        /// </summary>
        public static Thumbprint ThumbprintOf(byte[] content) => new Thumbprint(SHA256.HashData(content), 4096, content.Length);

        /// <summary>Backs up the files (name under C:\ -> content) as a backup of the given date, in a write session.</summary>
        public void Backup(DateTime date, IDictionary<string, byte[]> files)
        {
            string work = Path.Combine(Path.GetTempPath(), "ss-agent-" + Guid.NewGuid().ToString("N"));
            string backups = Path.Combine(work, "Backups");
            Directory.CreateDirectory(backups);
            // A new random key per backup encrypts the client index, the mount point index and the
            // payload alike.
            byte[] payloadKey = RandomNumberGenerator.GetBytes(32);
            try
            {
                // The client's index of the files, exported as a gen3 mount point index.
                var entries = new List<IndexMetaEntry> { Entry(@"C:", new DirectoryEntry(), date) };
                entries.AddRange(files.Select(f => Entry(@"C:\" + f.Key, new FullFileEntry { Thumbprint = ThumbprintOf(f.Value) }, date)));
                string gen2Path = Path.Combine(backups, date.ToFileName() + ".index");
                // Writes pass through a buffer, compression and a second buffer before AES-CBC
                // encryption, so the index is compressed first and then encrypted with the payload
                // key.
                using (var stream = Storage.CreateFile(gen2Path).EncryptWithAesCBC(payloadKey).Buffer().Compress().Buffer())
                {
                    Index.SaveToClientStream(entries, Index.INDEX_VERSION_V3, stream);
                }

                // The mount point index goes into a folder named by the backup date, beside the
                // client index.
                string folder = Path.Combine(backups, date.ToFileName());
                Directory.CreateDirectory(folder);
                var keyTable = new KeyTable(payloadKey);
                // The key table holds the payload key and also stores it encrypted under the
                // SHA-256 of the user key.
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
                // Export turns the client index at gen2Path into mount point index files in the
                // backup folder. Each entry's legacy extra data is converted to the header's map
                // keys, and the thumbprint mapper gets an empty map.
                IndexTree.CreateRoot().Export(gen2Path, payloadKey,
                    (metaEntry, cached) => IndexMetaEntry.ConvertLegacyExtraDataToIndexMap(metaEntry.ExtraData, metaEntry.Entry?.LastModifiedSafe, mapKeys, cached),
                    mountPoint => mountPoint.SaveToFile(folder, layout, header, new ConvertedThumbprintMapper(new Dictionary<Thumbprint, Thumbprint>()), new byte[65536]),
                    null);
                // Single asserts that the export produced exactly one mount point; its id names
                // the index file.
                Guid indexId = layout.MountTable.Single().IndexId;
                string indexPath = Path.Combine(folder, indexId + ".index");
                var layoutBytes = new MemoryStream();
                layout.SaveToStream(layoutBytes);

                // The payload: each file's chunks and its thumbprint under the item id the index gave it.
                var itemIds = new Dictionary<Thumbprint, int>();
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
                    // Entries go in ascending item-id order, and each is flagged small when its
                    // length is at most the server's small-file threshold.
                    foreach (var file in files.Select(f => (Thumbprint: ThumbprintOf(f.Value), Content: f.Value)).OrderBy(f => itemIds[f.Thumbprint]))
                    {
                        Stream entryStream = writer.AddFullEntry(itemIds[file.Thumbprint], file.Content.Length <= SSGlobals.Settings.SmallFileThreshold);
                        // Disposing the chunked stream ends the entry's data before EntryDone
                        // closes the entry; the thumbprint entry follows it.
                        using (var chunks = new ChunkedCompressionStreamGen3(entryStream, payloadKey, null, true))
                        {
                            chunks.Write(file.Content, 0, file.Content.Length);
                        }
                        writer.EntryDone();
                        writer.AddThumbprintEntry(file.Thumbprint);
                    }
                }

                // The upload order is the layout with State Initialise, then the index and payload
                // as payload 0 of 1, then the layout call again with State Finalise.
                var client = Client();
                string session = client.CreateSession(null, TimeSpan.FromHours(1), HttpSessionType.Write).Session;
                try
                {
                    // The server must derive the same transport key from the account GUID, backup
                    // date and data key as CryptoUtils does here.
                    Assert.Equal(CryptoUtils.CalcTransportKey(new Guid(AccountGuid), date, DataKey).ToHex(), client.GetTransportKey(new Guid(AccountGuid), date, null));
                    var headers = new Dictionary<string, string> { { "Session", session }, { "State", "Initialise" } };
                    layoutBytes.Position = 0;
                    client.SaveBackupLayoutFile(new Guid(AccountGuid), date, null, headers, layoutBytes);
                    headers.Remove("State");
                    headers["PayloadCount"] = "1";
                    headers["PayloadIndex"] = "0";
                    using (var index = File.OpenRead(indexPath))
                    {
                        client.SaveBackupIndexFile(new Guid(AccountGuid), date, indexId.ToString(), null, index, headers);
                    }
                    payload.Position = 0;
                    client.ProcessPayload(new Guid(AccountGuid), date, indexId.ToString(), headers, payload);
                    headers.Remove("PayloadIndex");
                    headers.Remove("PayloadCount");
                    headers["State"] = "Finalise";
                    // The finalising call sends an empty body; only the headers carry the session
                    // and the Finalise state.
                    client.SaveBackupLayoutFile(new Guid(AccountGuid), date, null, headers, new MemoryStream(0));
                }
                finally
                {
                    // Closes the session even when an upload step throws.
                    client.CloseSession(session);
                }
            }
            finally
            {
                // Removes the temporary indexes and backup folder whether or not the upload
                // succeeded.
                Directory.Delete(work, true);
            }
        }

        private static IndexMetaEntry Entry(string path, IndexEntry entry, DateTime date)
        {
            // The path hash is the MD5 of the UTF-8 path, and each entry takes the backup date as
            // its last-modified time.
            entry.PathHash = MD5.HashData(Encoding.UTF8.GetBytes(path));
            entry.LastModified = date;
            return new IndexMetaEntry { PathData = path, Entry = entry };
        }
    }
}
