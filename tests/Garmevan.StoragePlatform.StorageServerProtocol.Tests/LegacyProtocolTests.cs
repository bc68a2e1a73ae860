/*
 * Tests the legacy binary protocol by opening a TLS socket to a running server and writing the
 * login request by hand through Open, which every test here uses. The login test compares the
 * first answer byte for a right key, a wrong key and an account created with another generation
 * number. The restore test imports two Gen1 snapshots through the task queue, walks the busy
 * handshake, then reads the client index with each file's compressed data and compares it to the
 * originals. The briefcase test runs each command on a connection of its own and follows merging,
 * replacement, deletion, fetching and the account's size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Tests;
using Newtonsoft.Json.Linq;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>
    /// The legacy binary client protocol of the running server (SSCommsManager.BinaryRequest): after
    /// TLS, the protocol version byte, the argument string and the client's XML request, each with its
    /// 32-bit length.
    /// </summary>
    public class LegacyProtocolTests
    {
        /// <summary>Sends the request (with the given property elements) and leaves the connection open for its answer.</summary>
        private static SslStream Open(RunningServer server, Gen3Agent account, SSClientRequestCommand command, string userKey, string properties = "")
        {
            // The command's number goes in as requestID, with the user's key and the account guid
            // as assignedname; any extra property elements are spliced in before the app element.
            string request = "<request requestID='" + (int)command + "' name='Login'/>" +
                "<user name='legacy' key='" + userKey + "' password='' groupname='group'/>" +
                "<property name='assignedname' value='" + account.AccountGuid + "'/>" + properties +
                "<app version='V6.3' producttype='SE' title='Legacy client' brand='A5BP' servicepack='0' build='0'/>";
            var ssl = new SslStream(new TcpClient("127.0.0.1", server.Port).GetStream(), false, ServerCertificateHelper.OnServerCertificateValidation);
            ssl.AuthenticateAsClient("127.0.0.1");
            // A 60-second read timeout makes a stalled server fail a read instead of blocking the
            // test.
            ssl.ReadTimeout = 60000;
            // The order is fixed: the version byte, then the argument string, then the request,
            // each string preceded by its 32-bit length.
            ssl.WriteByte((byte)Globals.MaxProtocolVersion);
            byte[] args = Encoding.UTF8.GetBytes("key=" + userKey);
            ssl.WriteInt32(args.Length);
            ssl.Write(args, 0, args.Length);
            byte[] body = Encoding.UTF8.GetBytes(request);
            ssl.WriteInt32(body.Length);
            ssl.Write(body, 0, body.Length);
            // The flush puts the whole request on the wire so the server can answer; the stream is
            // returned open and the caller disposes it.
            ssl.Flush();
            return ssl;
        }

        /// <summary>
        /// Returns only the server's first answer byte and then closes the connection; ReadByte
        /// gives -1 if the server closes without answering.
        /// </summary>
        private static int Send(RunningServer server, Gen3Agent account, SSClientRequestCommand command, string userKey)
        {
            using (var ssl = Open(server, account, command, userKey))
            {
                return ssl.ReadByte();
            }
        }

        [Fact]
        public void LoginOfALegacyAccountChecksItsUserKey()
        {
            using (var server = new RunningServer())
            {
                // The same key is given to Create and to the first login, so only the key differs
                // between the first two sends.
                var account = Gen3Agent.Create(server, "legacy key", 1);
                Assert.Equal((int)SPResponseCode.Authenticated, Send(server, account, SSClientRequestCommand.Login, "legacy key"));
                // A wrong key gets answer byte 13 instead of Authenticated.
                Assert.Equal(13, Send(server, account, SSClientRequestCommand.Login, "wrong key"));

                // A Gen3 account is not served by the Gen1 requests.
                var gen3 = Gen3Agent.Create(server, "gen3 key", 3);
                // The account created with 3 answers 8 to the login even with its right key.
                Assert.Equal(8, Send(server, gen3, SSClientRequestCommand.Login, "gen3 key"));
            }
        }

        [Fact]
        public void RestoreSendsTheFilesOfAnImportedGen1Backup()
        {
            using (var server = new RunningServer())
            using (var http = server.Client())
            {
                var account = Gen3Agent.Create(server, "legacy key", 1);
                // A fixed seed makes the random large file the same on every run.
                var random = new Random(7);
                var files = new Dictionary<string, byte[]> { { "small.txt", Encoding.UTF8.GetBytes("legacy restore") }, { "large.bin", new byte[300000] } };
                random.NextBytes(files["large.bin"]);
                string snapshots = Path.Combine(server.Root, "snapshots");
                // Both snapshots go into one folder under their dates' file names, a day apart;
                // the import task is given that folder.
                Gen1Snapshot.Write(Path.Combine(snapshots, Gen1Snapshot.Date.ToFileName()), "legacy key", files);
                // A second backup of the same files in the same import.
                Gen1Snapshot.Write(Path.Combine(snapshots, Gen1Snapshot.Date.AddDays(1).ToFileName()), "legacy key", files);

                // The backup, imported by the server's own task queue.
                var created = JToken.Parse(http.PostAsync("/api/task/Queue", new StringContent(new JObject
                {
                    ["TaskType"] = "BackupSnapshotImport",
                    ["Parameters"] = new JObject { ["AccountGuid"] = account.AccountGuid, ["SnapshotDir"] = snapshots, ["Key"] = "legacy key" }
                }.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
                JToken task = null;
                // Polls every 500 ms for up to three minutes and stops at Completed or Failed, so
                // the assert below reports a failed import by its status.
                for (DateTime deadline = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < deadline; Thread.Sleep(500))
                {
                    task = JToken.Parse(http.GetAsync("/api/task/Queue/" + (string)created["taskId"]).Result.Content.ReadAsStringAsync().Result);
                    if ((int)task["status"] == (int)Common.Enums.TaskStatus.Completed || (int)task["status"] == (int)Common.Enums.TaskStatus.Failed)
                        break;
                }
                Assert.Equal((int)Common.Enums.TaskStatus.Completed, (int)task["status"]);
                // Each backup's statistics count its own files only.
                var settings = File.ReadAllText(Path.Combine(server.DataFolder, account.AccountGuid, "LocalSettings.txt")).ToNameValueList(StringComparer.OrdinalIgnoreCase);
                // Expected is the files summed once, 300000 + 14 bytes of "legacy restore" =
                // 300014, although two backups hold the same files.
                Assert.Equal(files.Values.Sum(f => (long)f.Length).ToString(), settings["ProtectedSizeLB"]);

                var restored = new Dictionary<string, byte[]>();
                // The dirs property asks for the C: directory.
                using (var ssl = Open(server, account, SSClientRequestCommand.Restore, "legacy key", "<property name='dirs' value='C:'/>"))
                {
                    Assert.Equal((int)SPResponseCode.Authenticated, ssl.ReadByte());
                    // The backup is named by its Unix time; this is the first of the two imported
                    // dates.
                    ssl.WriteInt64(Gen1Snapshot.Date.ToUnix());
                    ssl.Flush();
                    // While the server loads the backup it sends busy bytes, each answered by 0, until a 0.
                    for (int busy; (busy = ssl.ReadByte()) != 0; ssl.Flush())
                    {
                        // Any byte but 0x7F before the final 0 fails the test.
                        Assert.Equal(0x7F, busy);
                        ssl.WriteByte(0);
                    }
                    // The Int64 after the busy phase is read and not checked; the Int32 after it
                    // must be the number of files.
                    ssl.ReadInt64();
                    Assert.Equal(files.Count, ssl.ReadInt32());

                    // The client index of the restored files, each file entry followed by 'f' and its stored (compressed) data.
                    foreach (var metaEntry in Index.GetEntriesFromClientStream(ssl, null, Guid.Empty, needPathData: true))
                    {
                        // Entries other than LogicalFileEntry carry no 'f' marker and data here
                        // and are skipped.
                        if (!(metaEntry.Entry is LogicalFileEntry file))
                            continue;
                        Assert.Equal('f', ssl.ReadByte());
                        // LocalSize is the stored, compressed length, so exactly that many bytes
                        // are read before they are decompressed.
                        using (var content = new MemoryStream(ssl.ReadBytes((int)file.LocalSize)).Decompress())
                        using (var copy = new MemoryStream())
                        {
                            content.CopyTo(copy);
                            // Keyed by the entry's path, such as C:\small.txt, which the last
                            // asserts look up.
                            restored[metaEntry.PathData] = copy.ToArray();
                        }
                    }
                    // The client's closing string, its length in one byte.
                    ssl.WriteByte(2);
                    ssl.Write(Encoding.UTF8.GetBytes("OK"));
                    ssl.Flush();
                }

                // Each of the two files must come back once, under C:\ plus its name, with its
                // original bytes.
                Assert.Equal(files.Count, restored.Count);
                foreach (var file in files)
                    Assert.Equal(file.Value, restored[@"C:\" + file.Key]);
            }
        }

        [Fact]
        public void BriefCaseKeepsListsMergesAndDeletesFiles()
        {
            using (var server = new RunningServer())
            {
                var account = Gen3Agent.Create(server, "legacy key", 1);
                // The account's limit (MB), as the account server sets it; the briefcase counts against it.
                var accounts = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                // The settings update carries the account's key as bytes; OK confirms the limit of
                // 1 is set before any upload.
                Assert.Equal(SPResponseCode.OK, accounts.UpdateAccountSettings(new Dictionary<string, string> { { "AccountGuid", account.AccountGuid }, { "Limit", "1" } }, Encoding.UTF8.GetBytes("legacy key")));
                var files = new Dictionary<string, byte[]> { { @"C:\a.doc", Encoding.UTF8.GetBytes("first briefcase file") }, { @"C:\b.doc", Encoding.UTF8.GetBytes("second") } };
                // Builds a full file entry whose PathHash is the MD5 of the path and whose
                // thumbprint is the MD5 of the content with its length; it reads files[path] when
                // called, so a changed file gets a new thumbprint and size.
                IndexMetaEntry Entry(string path) => new IndexMetaEntry
                {
                    PathData = path,
                    Entry = new FullFileEntry { PathHash = MD5.HashData(Encoding.UTF8.GetBytes(path)), LastModified = Gen1Snapshot.Date, Thumbprint = new Thumbprint(MD5.HashData(files[path]), files[path].Length), LocalSize = files[path].Length }
                };

                // Each request on a connection of its own: the command, the exchange, then the server closes the connection.
                void Request(ClientBriefCaseCommand command, Action<SslStream> exchange)
                {
                    using (var ssl = Open(server, account, SSClientRequestCommand.BriefCase, "legacy key"))
                    {
                        Assert.Equal((int)SPResponseCode.Authenticated, ssl.ReadByte());
                        ssl.WriteByte((byte)command);
                        ssl.Flush();
                        exchange(ssl);
                        // -1 shows the server closed the connection after the exchange with no
                        // bytes left unread.
                        Assert.Equal(-1, ssl.ReadByte());
                    }
                }
                // The files' client index, then their contents once the server has read it; the given answer, after 0 the briefcase's total size.
                long Upload(int answer, params string[] paths)
                {
                    // -1 stays as the result when the server answers anything but 0.
                    long total = -1;
                    Request(ClientBriefCaseCommand.SaveFiles, ssl =>
                    {
                        // Disposing the compressing wrapper ends the compressed index before the
                        // flush; the same SSL stream then carries the raw contents.
                        using (var index = ssl.Compress(true))
                            Index.SaveToClientStream(paths.Select(Entry), Index.INDEX_VERSION_V3, index);
                        ssl.Flush();
                        // A 0 means the server has read the index and now expects the contents, in
                        // the order of the entries.
                        Assert.Equal(0, ssl.ReadByte());
                        foreach (string path in paths)
                            ssl.Write(files[path]);
                        ssl.Flush();
                        Assert.Equal(answer, ssl.ReadByte());
                        // Only an accepted upload is followed by two Int64s; the first is skipped
                        // and the second is the briefcase's total size.
                        if (answer == 0)
                        {
                            ssl.ReadInt64();
                            total = ssl.ReadInt64();
                        }
                    });
                    return total;
                }
                List<string> List()
                {
                    var paths = new List<string>();
                    Request(ClientBriefCaseCommand.GetFileList, ssl =>
                    {
                        // Two Int64s come before the status byte and are not checked.
                        ssl.ReadInt64();
                        ssl.ReadInt64();
                        Assert.Equal(0, ssl.ReadByte());
                        // The list arrives as a compressed client index; only the paths are kept,
                        // in the server's order.
                        using (var index = ssl.Decompress(true))
                            paths.AddRange(Index.GetEntriesFromClientStream(index, null, Guid.Empty, needPathData: true).Select(e => e.PathData));
                    });
                    return paths;
                }
                void SendHashes(SslStream ssl, string path)
                {
                    // A one-item compressed hash list holding the path's MD5 names the file for
                    // delete and fetch.
                    using (var hashes = ssl.Compress(true))
                        new HashList { Entry(path).Entry.PathHash }.SaveToClientStream(hashes);
                    ssl.Flush();
                }

                // The first total is a.doc's 20 bytes alone.
                Assert.Equal(files[@"C:\a.doc"].Length, Upload(0, @"C:\a.doc"));
                Assert.Equal(new[] { @"C:\a.doc" }, List());

                // A second upload is merged into the briefcase's index.
                Assert.Equal(files[@"C:\a.doc"].Length + files[@"C:\b.doc"].Length, Upload(0, @"C:\b.doc"));
                Assert.Equal(new[] { @"C:\a.doc", @"C:\b.doc" }, List());

                // A changed file uploaded again keeps only its new entry: the total counts its new size once.
                files[@"C:\a.doc"] = Encoding.UTF8.GetBytes("first briefcase file, changed");
                // The changed a.doc has 29 bytes, so the total is 29 + 6 = 35, not 20 + 29 + 6.
                Assert.Equal(files[@"C:\a.doc"].Length + files[@"C:\b.doc"].Length, Upload(0, @"C:\a.doc"));
                // The re-uploaded file now lists after b.doc.
                Assert.Equal(new[] { @"C:\b.doc", @"C:\a.doc" }, List());

                long remaining = -1;
                // Deleting a.doc must leave b.doc's 6 bytes as the total.
                Request(ClientBriefCaseCommand.DeleteFiles, ssl =>
                {
                    SendHashes(ssl, @"C:\a.doc");
                    Assert.Equal(0, ssl.ReadByte());
                    ssl.ReadInt64();
                    remaining = ssl.ReadInt64();
                });
                Assert.Equal(files[@"C:\b.doc"].Length, remaining);
                Assert.Equal(new[] { @"C:\b.doc" }, List());

                // GetFiles answers with the raw bytes of the file asked for; the client confirms
                // with a 0 before the server closes.
                Request(ClientBriefCaseCommand.GetFiles, ssl =>
                {
                    SendHashes(ssl, @"C:\b.doc");
                    Assert.Equal(files[@"C:\b.doc"], ssl.ReadBytes(files[@"C:\b.doc"].Length));
                    ssl.WriteByte(0);
                    ssl.Flush();
                });

                // The account's HardLimit (1 MB) bounds the briefcase: an upload one byte past it answers 24, one byte under it 0.
                files[@"C:\c.bin"] = new byte[1048576 - files[@"C:\b.doc"].Length + 1];
                // With b.doc's 6 bytes, c.bin's 1048571 bytes make 1048577, one past 1048576, so
                // the answer is 24 and Upload returns -1.
                Upload(24, @"C:\c.bin");
                files[@"C:\c.bin"] = new byte[1048576 - files[@"C:\b.doc"].Length - 1];
                // 1048569 bytes plus b.doc's 6 make 1048575, which is accepted and reported as the
                // total.
                Assert.Equal(1048575, Upload(0, @"C:\c.bin"));

                // An empty file left on its own when the others are deleted stays in the briefcase.
                files[@"C:\e.txt"] = new byte[0];
                // The empty file's entry has LocalSize 0, so no content bytes are written after
                // the index.
                Upload(0, @"C:\e.txt");
                // b.doc and c.bin are deleted one request each, leaving only the empty file.
                foreach (string path in new[] { @"C:\b.doc", @"C:\c.bin" })
                    Request(ClientBriefCaseCommand.DeleteFiles, ssl =>
                    {
                        SendHashes(ssl, path);
                        Assert.Equal(0, ssl.ReadByte());
                        ssl.ReadInt64();
                        ssl.ReadInt64();
                    });
                Assert.Equal(new[] { @"C:\e.txt" }, List());
            }
        }
    }
}
