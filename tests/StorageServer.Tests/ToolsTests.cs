/*
 * Runs StorageServer's command-line tools as separate processes through ToolFixture.Run and checks
 * what they print and write. The data they read comes from the server's own code paths: Gen3Client
 * backups, accounts from ToolFixture.CreateAccount, and tasks run through the server's task queue.
 * Every test shares the fixture's single server root, and the assembly attribute in ToolFixture
 * makes the tests run one at a time. Run logs each command and asserts a zero exit code before any
 * output is checked. BinaryPatch builds, byte by byte, the client patch that ApplyPatch and
 * PatchIndex consume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using Xunit;
using Xunit.Abstractions;
using Garmevan.StoragePlatform.StorageServerProtocol.Tests;

namespace StorageServer.Tests
{
    /// <summary>
    /// StorageServer's command-line tools, each run through the executable's switch dispatcher on
    /// data the server's own tasks wrote.
    /// </summary>
    public class ToolsTests
    {
        /// <summary>
        /// Every account in these tests is created or backed up under this user key, and the tools
        /// receive it as -Key.
        /// </summary>
        private const string UserKey = "tool key";
        /// <summary>
        /// Backup folders are named by the date in yyyyMMddHHmmss form: this date gives
        /// 20240301101146, and the backup a day later gives 20240302101146, the folder the export
        /// assertions use.
        /// </summary>
        private static readonly DateTime FirstDate = new DateTime(2024, 3, 1, 10, 11, 46, DateTimeKind.Utc);
        private readonly ITestOutputHelper output;

        public ToolsTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        /// <summary>
        /// Returns what the tool printed. A nonzero exit code fails the test before the caller can
        /// assert on the text.
        /// </summary>
        private string Run(params string[] args)
        {
            var (exitCode, text) = ToolFixture.Run(args);
            // Logged before the exit-code assertion, so a failing run still shows its command line
            // and output.
            output.WriteLine("> " + string.Join(" ", args) + " => " + exitCode + Environment.NewLine + text);
            Assert.Equal(0, exitCode);
            return text;
        }

        /// <summary>
        /// A client's binary patch that turns old into old with the byte at position replaced: one
        /// block of the old data, the new byte, and entries that take the rest from the old block.
        /// </summary>
        private static byte[] BinaryPatch(byte[] old, int position, byte value)
        {
            // Control entries are collected apart from the patch because their total length goes
            // into the header, which comes before them.
            var control = new MemoryStream();
            // Writes 10-byte records: a 2-byte length, a 4-byte old offset and a 4-byte value. A
            // length field of 2 bytes caps each record at 65535, so a longer run is split; for
            // example 91071 bytes gives records of 65535 and 25536.
            void Entry(int length, int oldOffset, int patchEnd)
            {
                // The second condition writes one record of length 0 when length is 0, so a patch
                // at position 0 still has its leading entry.
                for (int done = 0; done < length || (length == 0 && done == 0); done += 65535)
                {
                    int part = Math.Min(65535, length - done);
                    // High byte first, so the 16-bit length is big-endian.
                    control.Write(new[] { (byte)(part >> 8), (byte)part });
                    // BitConverter follows the host's byte order, so on a little-endian host the
                    // reversed value is written big-endian.
                    control.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(oldOffset + done)));
                    // Only the first record of an entry carries patchEnd; the records after it
                    // repeat their own old offset here.
                    control.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(done == 0 ? patchEnd : oldOffset + done)));
                }
            }
            // Takes the bytes before the replaced position from old offset 0. For position 40000
            // that is 40000 bytes.
            Entry(position, 0, 0);
            // Takes everything after the replaced byte from the old data. For 131072 bytes with
            // position 40000, that is 91071 bytes starting at 40001.
            Entry(old.Length - position - 1, position + 1, position + 1);
            var patch = new MemoryStream();
            // Writes number big-endian in size bytes, most significant first; Int(300, 4) writes
            // 00 00 01 2C.
            void Int(long number, int size)
            {
                for (int i = size - 1; i >= 0; i--)
                    patch.WriteByte((byte)(number >> (8 * i)));
            }
            // The header holds the old length as an 8-byte field and again as a 4-byte field, then
            // a flag byte of 1 and two zero 4-byte fields.
            Int(old.Length, 8);
            Int(old.Length, 4);
            patch.WriteByte(1);
            Int(0, 4);
            Int(0, 4);
            // The count of literal new bytes (one) and the control block's length come before the
            // literal byte and the control block themselves.
            Int(1, 4);
            Int(control.Length, 4);
            patch.WriteByte(value);
            patch.Write(control.ToArray());
            // Trailing zero fields close the patch after the control block.
            Int(0, 4);
            patch.WriteByte(0);
            Int(0, 4);
            return patch.ToArray();
        }

        /// <summary>
        /// A seeded Random gives the same content on every run, and each test's seed differs, so
        /// tests on the shared server back up different data.
        /// </summary>
        private static byte[] RandomBytes(int seed, int length)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Two backups are made. The second flips one byte of large.bin and adds new.txt, and each
        /// dump tool is then run on what the server stored for that second backup.
        /// </summary>
        [Fact]
        public void DumpToolsShowTheBackupsAndDataTheServerWrote()
        {
            var client = Gen3Client.Create(UserKey);
            byte[] large = RandomBytes(1, 200000);
            client.Backup(FirstDate, new Dictionary<string, byte[]> { { "small.txt", new byte[] { 1, 2, 3 } }, { "large.bin", large } });
            // The next backup's roll-up merges this one away, so its folder is kept aside for IndexDiff.
            string kept = ToolFixture.NewFolder("kept");
            // The first backup's files are copied before the second backup runs, because that
            // backup's roll-up removes the folder.
            foreach (string file in Directory.GetFiles(Path.Combine(client.AccountDir, "Backups", FirstDate.ToString("yyyyMMddHHmmss"))))
                File.Copy(file, Path.Combine(kept, Path.GetFileName(file)));

            byte[] changed = (byte[])large.Clone();
            // A single flipped bit lets the server store large.bin as a patch against its earlier
            // version, which is what IndexDiff reports below as a Patch file.
            changed[5] ^= 1;
            client.Backup(FirstDate.AddDays(1), new Dictionary<string, byte[]> { { "small.txt", new byte[] { 1, 2, 3 } }, { "large.bin", changed }, { "new.txt", new byte[] { 9 } } });
            string backupDir = Path.Combine(client.AccountDir, "Backups", FirstDate.AddDays(1).ToString("yyyyMMddHHmmss"));
            // Single asserts that the backup folder holds exactly one index.
            string index = Directory.GetFiles(backupDir, "*.index").Single();
            string account = "-AccountDir=" + client.AccountDir, key = "-Key=" + UserKey;

            // Looking up by client path prints the client path, the size and the server path. The
            // server path is the data file named by the changed content's thumbprint.
            string info = Run("-GetFileInfo", account, key, "-ClientFile=large.bin");
            Assert.Contains("client path = C:/large.bin", info);
            Assert.Contains("client size  = 200000", info);
            string serverPath = Regex.Match(info, @"server path = (\S+)").Groups[1].Value;
            Assert.Equal(Gen3Client.ThumbprintOf(changed).GetFileName(), serverPath);

            // ExportChain hard-links the stored data file of each match under the backup's day.
            string export = ToolFixture.NewFolder("export");
            // Only the first 12 characters of the server path are given, so the match is by
            // prefix. The export goes under the second backup's date, 20240302101146.
            Assert.Contains("Created a hardlink", Run("-GetFileInfo", account, key, "-File=" + serverPath.Substring(0, 12), "-ExportChain=" + export));
            string link = Path.Combine(export, "20240302101146", serverPath);
            Assert.Equal(File.ReadAllBytes(Path.Combine(client.AccountDir, "Data", serverPath)), File.ReadAllBytes(link));
            // A count of two means the export is a hard link sharing the account's data file, not
            // a copy.
            Assert.Equal(2u, Storage.FileSystem.GetHardLinkRefCount(link));

            // With ExportDate the client files themselves are written out under their client paths.
            Run("-GetFileInfo", account, key, "-ClientFile=.txt", "-ExportChain=" + export, "-ExportDate=all");
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(export, "20240302101146", "C_", "new.txt")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(export, "20240302101146", "C_", "small.txt")));

            string entries = Run("-DumpBackupIndex", key, "-File=" + index, "-V=true", "-M=true");
            Assert.Contains("Directory - C:", entries);
            // The listed file entries come out in name order, each prefixed by the drive from the
            // directory entry.
            Assert.Equal(new[] { "C:/large.bin", "C:/new.txt", "C:/small.txt" }, Regex.Matches(entries, @"File - (\S+)").Select(m => m.Groups[1].Value));
            // The index's tree is rebuilt under Target, its files as empty placeholders with their dates.
            string tree = ToolFixture.NewFolder("tree");
            // No data is restored here: each file comes out as an empty placeholder, which is why
            // only names and dates are checked.
            Run("-DumpBackupIndex", key, "-File=" + index, "-CreateFolders=true", "-CreateFiles=true", "-Target=" + tree);
            Assert.Equal(new[] { "large.bin", "new.txt", "small.txt" }, Directory.GetFiles(Path.Combine(tree, "C_")).Select(Path.GetFileName).OrderBy(n => n));
            // The placeholder's write time is the date stored in the index, which for these files
            // equals the second backup's date.
            Assert.Equal(FirstDate.AddDays(1), File.GetLastWriteTimeUtc(Path.Combine(tree, "C_", "new.txt")));

            // The layout names the backup's account and the index it belongs to; the index ID is
            // the index file's name without extension.
            string layout = Run("-DumpLayout", key, "-File=" + Directory.GetFiles(backupDir, "*.layout").Single());
            Assert.Contains("Account           = " + client.AccountGuid, layout);
            Assert.Contains("Index ID = " + Path.GetFileNameWithoutExtension(index), layout);

            string dataIndex = Run("-DumpDataIndex", account, key);
            // After the roll-up, three stored files remain, two of them counted as small.
            Assert.Contains("Total files        : 3", dataIndex);
            Assert.Contains("Small files        : 2", dataIndex);
            Assert.Contains("file = " + serverPath, dataIndex);

            string chain = Run("-DumpChain", account, key, "-File=" + serverPath);
            Assert.Contains("On Disk        = True", chain);
            // The local size is printed as DataLength formatted with N0 in the current culture, so
            // a DataLength of 12345 reads "12,345" in an English culture.
            Assert.Contains($"Local size     = {long.Parse(Regex.Match(chain, @"DataLength = (\d+)").Groups[1].Value):N0}", chain);
            Assert.Contains("1 links found", chain);

            string restored = Path.Combine(ToolFixture.NewFolder("restore"), "large.bin");
            // The restored bytes must equal the changed content, not the first backup's content.
            Run("-RestoreTo", account, key, "-File=" + serverPath, "-Output=" + restored);
            Assert.Equal(changed, File.ReadAllBytes(restored));

            // Unlike the other dumps, DumpSmallFiles is given no key.
            string smallFiles = Run("-DumpSmallFiles", account, "-V=true");
            Assert.Contains("| " + Gen3Client.ThumbprintOf(new byte[] { 9 }).GetFileName(), smallFiles);
            Assert.Contains("Stats: 2 files", smallFiles);

            // The kept first index against the second gives two differences: large.bin as a patch
            // and new.txt as a full file.
            string diff = Run("-IndexDiff", key, "-OldFile=" + Directory.GetFiles(kept, "*.index").Single(), "-NewFile=" + index);
            Assert.Contains("- Patch file Compound = " + Gen3Client.ThumbprintOf(changed).ToString().Substring(11), diff);
            Assert.Contains("- Full file: " + Gen3Client.ThumbprintOf(new byte[] { 9 }), diff);
            Assert.Contains("Found 2 differences", diff);
        }

        /// <summary>
        /// Shows that a tool missing its account folder, or given the wrong key, prints its reason
        /// and still exits with code 0, since Run asserts that.
        /// </summary>
        [Fact]
        public void AccountToolsNeedTheAccountFolderAndItsKey()
        {
            var (accountGuid, _) = ToolFixture.CreateAccount(UserKey, 3);
            string accountDir = Garmevan.StoragePlatform.StorageServer.SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);

            // With no -AccountDir, only the requirement message is printed.
            Assert.Equal("A valid account folder and encryption key are required" + Environment.NewLine, Run("-GetFileInfo", "-Key=" + UserKey, "-File=ab"));
            // A wrong key first prints that the key is invalid and then the same requirement
            // message.
            Assert.Equal("Invalid encryption key" + Environment.NewLine + "A valid account folder and encryption key are required" + Environment.NewLine,
                Run("-DumpDataIndex", "-AccountDir=" + accountDir, "-Key=wrong key"));
        }

        [Fact]
        public void FileToolsCompressHashDiffAndPatchFiles()
        {
            string folder = ToolFixture.NewFolder("files");
            string file1 = Path.Combine(folder, "file1"), file2 = Path.Combine(folder, "file2");
            // 131072 bytes is 128 KB, the size the compression output reports. The byte at 40000
            // is the only one that differs between the two files.
            byte[] original = RandomBytes(2, 131072);
            byte[] changed = (byte[])original.Clone();
            changed[40000] ^= 1;
            File.WriteAllBytes(file1, original);
            File.WriteAllBytes(file2, changed);

            string diff = Run("-DiffFile", "-File1=" + file1, "-File2=" + file2);
            // The diff splits the files into four blocks in all, and only the one holding byte
            // 40000 differs.
            Assert.Contains("Same  : 3 blocks", diff);
            Assert.Contains("Delta : 1 blocks", diff);

            // PatchFile writes File2 as chunks of its own data and references to File1's blocks.
            string patch = Path.Combine(folder, "patch");
            // With 4096-byte blocks, 131072 bytes make 32 blocks. Byte 40000 lies in block 9
            // (36864 to 40959), so 31 blocks match at the same offset.
            string stats = Run("-PatchFile", "-File1=" + file1, "-File2=" + file2, "-Target=" + patch, "-BlockSize=4096");
            Assert.Contains("Stats : 31 blocks at same offset", stats);
            // The patch must be under a quarter of File2, which shows that the unchanged blocks
            // are referenced rather than stored.
            Assert.True(new FileInfo(patch).Length < changed.Length / 4);
            using (var patchStream = (ChunkedDecompressionStreamGen1)File.OpenRead(patch).Decompress())
            {
                // The parent stream supplies the File1 blocks that the patch refers to, so it is
                // set before any read.
                patchStream.ParentStream = new MemoryStream(original);
                var result = new MemoryStream();
                patchStream.CopyTo(result);
                Assert.Equal(changed, result.ToArray());
            }

            // ApplyPatch applies a client's binary patch.
            string clientPatch = Path.Combine(folder, "client.patch"), patched = Path.Combine(folder, "patched");
            // This patch replaces byte 40000 with the changed value, so applying it to file1 must
            // give file2 exactly.
            File.WriteAllBytes(clientPatch, BinaryPatch(original, 40000, changed[40000]));
            Run("-ApplyPatch", "-Base=" + file1, "-Patch=" + clientPatch, "-Output=" + patched);
            Assert.Equal(changed, File.ReadAllBytes(patched));

            string compressed = Path.Combine(folder, "compressed"), decompressed = Path.Combine(folder, "decompressed");
            // The compressed output must differ from the input, and decompressing it must give the
            // input back.
            Assert.Contains("Compressed from 128.00 KB", Run("-Compress", "-Input=" + file2, "-Output=" + compressed, "-Format=Chunked"));
            Assert.NotEqual(changed, File.ReadAllBytes(compressed));
            Run("-Decompress", "-Input=" + compressed, "-Output=" + decompressed);
            Assert.Equal(changed, File.ReadAllBytes(decompressed));

            // The comparison ignores case because the tool's hex casing may differ from
            // Convert.ToHexString.
            Assert.Contains("MD5 for file is " + Convert.ToHexString(MD5.HashData(changed)), Run("-HashFile=" + file2), StringComparison.OrdinalIgnoreCase);
            string blocks = Run("-HashFile=" + file2, "-SHA256", "-BlockSize=65536");
            // With 64 KB blocks the 131072 bytes make blocks 0 and 1. Block 1 covers bytes 65536
            // to 131071, so its hash is SHA-256 of the span from 65536.
            Assert.Contains("    1 |   64.00 KB | " + Convert.ToHexString(SHA256.HashData(changed.AsSpan(65536))), blocks, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("SHA256 for file is " + Convert.ToHexString(SHA256.HashData(changed)), blocks, StringComparison.OrdinalIgnoreCase);

            // An account's index patch: the index and the patch under the account's data key.
            var (accountGuid, dataKey) = ToolFixture.CreateAccount(UserKey, 3);
            // PatchIndex is given only the account folder and the user key. The data key that
            // encrypts the files comes from the FixedKey that CreateAccount stored in the
            // account's settings.
            string accountDir = Garmevan.StoragePlatform.StorageServer.SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
            string index = Path.Combine(folder, "index"), indexPatch = Path.Combine(folder, "index.patch"), newIndex = Path.Combine(folder, "new.index");
            // Writes pass through compression, then encryption, then the file. The patch below is
            // wrapped the same way.
            using (var stream = Storage.CreateFile(index).EncryptWithAesCBC(dataKey).Compress())
                stream.Write(original, 0, original.Length);
            using (var stream = Storage.CreateFile(indexPatch).EncryptWithAesCBC(dataKey).Compress())
                stream.Write(File.ReadAllBytes(clientPatch));
            // The printed hash is the MD5 of the patched plain content, here equal to the changed
            // bytes.
            Assert.Contains("Resulting hash = " + Convert.ToHexString(MD5.HashData(changed)),
                Run("-PatchIndex", "-AccountDir=" + accountDir, "-Key=" + UserKey, "-IndexFile=" + index, "-PatchFile=" + indexPatch, "-Output=" + newIndex), StringComparison.OrdinalIgnoreCase);
            // Reads undo the layers in reverse: decrypt, then decompress.
            using (var stream = Storage.ReadUncachedFile(newIndex).DecryptWithAesCBC(dataKey).Decompress())
            {
                var read = new MemoryStream();
                stream.CopyTo(read);
                Assert.Equal(changed, read.ToArray());
            }
        }

        [Fact]
        public void FolderToolsUpdateLinkAndCleanAccountFolders()
        {
            // Only this account gets the two extra settings; the other account is created without
            // them.
            var client = Gen3Client.Create(UserKey, new Dictionary<string, string> { { "SisDisabled", "False" }, { "SisBehaviour", "1" } });
            byte[] large = RandomBytes(3, 300000);
            client.Backup(FirstDate, new Dictionary<string, byte[]> { { "large.bin", large } });
            var other = Gen3Client.Create(UserKey);
            other.Backup(FirstDate, new Dictionary<string, byte[]> { { "small.txt", new byte[] { 4 } } });
            // The accounts' volume is the parent of the account folder. UpdateSettings walks it,
            // and .Global lives under it.
            string volume = Path.GetDirectoryName(client.AccountDir), otherDir = other.AccountDir;

            // Only the account whose name starts with the filter gets the new group.
            string name = new Garmevan.StoragePlatform.StorageServer.AccountSettings(Path.Combine(client.AccountDir, "Settings.txt")).AccountName;
            // The filter limits the update to the account whose name starts with the given name.
            // The output lists each updated folder with the setting in lower case.
            string updated = Run("-UpdateSettings", "-DataDir=" + volume, "Settings.AccountGroup=moved", "-FILTER:Settings.AccountName=" + name);
            // A single output line shows that exactly one account was touched.
            Assert.Equal(client.AccountDir + " settings.accountgroup=moved" + Environment.NewLine, updated);
            Assert.Equal("moved", new Garmevan.StoragePlatform.StorageServer.AccountSettings(Path.Combine(client.AccountDir, "Settings.txt")).AccountGroup);
            Assert.Equal("group", new Garmevan.StoragePlatform.StorageServer.AccountSettings(Path.Combine(otherDir, "Settings.txt")).AccountGroup);

            string global = Path.Combine(volume, ".Global");
            string linked = Run("-LinkDataFilesToGlobal", "-AccountDir=" + client.AccountDir);
            // The folder is named by the new group and the account name, showing the update above
            // took effect.
            Assert.Contains("Checking files for moved\\" + name, linked);
            Assert.Contains("1 exported, 0 imported", linked);
            string dataFile = Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(large).GetFileName());
            // Two links: the account's data file and its export into .Global.
            Assert.Equal(2u, Storage.FileSystem.GetHardLinkRefCount(dataFile));
            // A Global copy that is another file on the same volume replaces the local file by a link to it.
            string globalFile = Path.Combine(global, Path.GetRelativePath(Path.Combine(client.AccountDir, "Data"), dataFile));
            // The Global entry is replaced by an independent copy, so the next run must link the
            // account file to it rather than export again.
            File.Delete(globalFile);
            File.Copy(dataFile, globalFile);
            Assert.Contains("0 exported, 1 imported", Run("-LinkDataFilesToGlobal", "-AccountDir=" + client.AccountDir));
            // The local file now shares the Global file's data, giving it two links.
            Assert.Equal(2u, Storage.FileSystem.GetHardLinkRefCount(globalFile));

            // An input folder given with a trailing separator mirrors under the same names.
            string mirror = ToolFixture.NewFolder("mirror");
            // Because of the trailing separator, the account folder's contents land directly in
            // the mirror rather than under a folder of their own.
            Assert.Contains("Linked ", Run("-MakeLinks", "-Input=" + client.AccountDir + Path.DirectorySeparatorChar, "-Output=" + mirror));
            string mirrored = Path.Combine(mirror, "Data", Gen3Client.ThumbprintOf(large).GetFileName());
            Assert.Equal(File.ReadAllBytes(dataFile), File.ReadAllBytes(mirrored));
            // Three links: the account file, its Global copy and the mirror.
            Assert.Equal(3u, Storage.FileSystem.GetHardLinkRefCount(mirrored));
            Assert.Equal(File.ReadAllBytes(Path.Combine(client.AccountDir, "Settings.txt")), File.ReadAllBytes(Path.Combine(mirror, "Settings.txt")));

            // Only folders are counted, and a folder left empty by the removal of its empty subfolders goes too.
            Directory.CreateDirectory(Path.Combine(mirror, "Empty", "Empty"));
            // The added 1 counts the mirror folder itself alongside every subfolder.
            int folders = Directory.GetDirectories(mirror, "*", SearchOption.AllDirectories).Length + 1;
            // Only the total is checked; the number deleted is left open.
            Assert.Matches($@"^\d+ of {folders} directories deleted", Run("-DelEmptyDir", "-AccountDir=" + mirror));
            Assert.False(Directory.Exists(Path.Combine(mirror, "Empty")));
            Assert.True(File.Exists(Path.Combine(mirror, "Settings.txt")));
        }

        [Fact]
        public void BenchmarksMeasureWithoutLeavingFiles()
        {
            // -Server=Null runs the backup benchmark without any network peer.
            Assert.Matches(@"Sent [\d.]+ \w+ in [\d.]+s", Run("-BenchBackup", "-Server=Null", "-Time=1", "-Account=" + Guid.NewGuid()));
            // An account given by name logs in with the password given for it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the tool's -Server.
            listener.Start();
            // Stopping the listener when the run ends keeps a run that never connects from leaving the accept waiting.
            var bench = new Thread(() =>
            {
                // The tool runs on its own thread because Run blocks until the process exits,
                // while this thread must accept its connection.
                ToolFixture.Run("-BenchBackup", "-Server=127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "-Account=bench", "-Password=bench secret", "-Key=k", "-Time=1");
                listener.Stop();
            });
            bench.Start();
            var received = new MemoryStream();
            // Blocks until the tool connects, or throws once the thread stops the listener.
            using (var connection = listener.AcceptTcpClient())
            {
                var buffer = new byte[4096];
                // The whole buffer is decoded on each read, so a closing tag split across two
                // reads is still found. The loop also ends if the tool closes the connection.
                for (int read; !Encoding.UTF8.GetString(received.ToArray()).Contains("</app>") && (read = connection.GetStream().Read(buffer)) > 0;)
                    received.Write(buffer, 0, read);
            }
            // Waits for the tool to exit before the output is checked.
            bench.Join();
            // The login carries the password given for the named account.
            Assert.Contains("password=\"bench secret\"", Encoding.UTF8.GetString(received.ToArray()));
            Assert.Contains("Benchmarking compression for 1 seconds", Run("-BenchCompression", "-Format=Lz4", "-Time=1"));
            string disk = ToolFixture.NewFolder("disk");
            // The folder argument is where the disk benchmark writes; it must be empty afterwards.
            string diskBench = Run("-BenchDisk=" + disk, "-Time=1");
            Assert.Matches(@"Wrote \+?[\d.]+ \w+ in", diskBench);
            Assert.Matches(@"Read \+?[\d.]+ \w+ in", diskBench);
            Assert.Empty(Directory.GetFiles(disk));

            // Each of these runs for ten seconds.
            string hashes = Run("-BenchCrc", "-BenchMd5", "-BenchSha1", "-BenchSha256", "-BenchAESEncryption", "-BenchAESDecryption", "-BenchBlowfishEncryption", "-BenchBlowfishDecryption");
            // Across the eight switches, six print "Processed" lines, alongside the Encrypted and
            // Decrypted lines.
            Assert.Equal(4 + 2, Regex.Matches(hashes, @"Processed [\d.]+ \w+ in").Count);
            Assert.Matches(@"Encrypted [\d.]+ \w+ in", hashes);
            Assert.Matches(@"Decrypted [\d.]+ \w+ in", hashes);
        }

        /// <summary>
        /// A backup is exported as a snapshot by the server's own task, then sent with the tool to
        /// a second running server.
        /// </summary>
        [Fact]
        public void SendBackupSnapshotSendsAnExportedBackupToAnotherServer()
        {
            var client = Gen3Client.Create(UserKey);
            byte[] content = RandomBytes(6, 100000);
            client.Backup(FirstDate, new Dictionary<string, byte[]> { { "sent.bin", content } });
            // The server's own snapshot export of the backup.
            string snapshot = ToolFixture.NewFolder("snapshot");
            // RunQueue drives the queue until this task completes or fails, and the test requires
            // Completed.
            var taskManager = Garmevan.StoragePlatform.StorageServer.SSFactory.Instance.CreateTaskManager<Garmevan.StoragePlatform.StorageServer.Interface.ISSTaskManager>();
            Assert.Equal(Garmevan.StoragePlatform.Common.Enums.TaskStatus.Completed, ToolFixture.RunQueue(taskManager.QueueTask(
                Garmevan.StoragePlatform.Common.Enums.StorageServerTasks.RestoreSnapNew, client.AccountGuid,
                new Dictionary<string, string> { { "BackupDate", FirstDate.ToString("yyyyMMddHHmmss") }, { "SnapshotDir", snapshot } })));
            string account = "-Account=" + client.AccountGuid, dir = "-AccountDir=" + snapshot, key = "-Key=" + UserKey;

            // Without -Server the tool prints an example of the argument and exits with code 0.
            Assert.Equal("Server required, e.g. -Server=storageserver:8443" + Environment.NewLine, Run("-SendBackupSnapshot", account, dir, key));

            // The receiving server lives only inside this block and is disposed when it ends.
            using (var server = new RunningServer())
            {
                // The account as the account server makes it on the other server: the same settings and key.
                var settings = File.ReadAllLines(Path.Combine(client.AccountDir, "Settings.txt")).Where(line => line.Contains('=') && !line.StartsWith("#"))
                    .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1), StringComparer.OrdinalIgnoreCase);
                // An admin connection to the receiving server, used to create the account and to
                // poll its backups.
                var accounts = new Garmevan.StoragePlatform.Common.Sys.Accounts.SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                // The account gets the same settings and user key on the receiving server, so the
                // sent backup belongs to an account that can read it.
                Assert.Equal(Garmevan.StoragePlatform.Common.BackupClient.SPResponseCode.OK, accounts.UpdateAccountSettings(settings, System.Text.Encoding.UTF8.GetBytes(UserKey)));

                Run("-SendBackupSnapshot", account, dir, key, "-Server=127.0.0.1:" + server.Port);

                // The backup shows up only once the receiving server has processed it, so its
                // dates are polled every 500 ms for up to a minute.
                DateTime deadline = DateTime.UtcNow.AddMinutes(1);
                while (!accounts.GetBackupDates(client.AccountGuid).Contains(FirstDate) && DateTime.UtcNow < deadline)
                    System.Threading.Thread.Sleep(500);
                // Checked again after the wait, so a timeout fails here.
                Assert.Contains(FirstDate, accounts.GetBackupDates(client.AccountGuid));
            }
        }
    }
}
