/*
 * Runs the storage server's command-line tool, through ToolFixture.Run, against generation-1
 * accounts and client-written snapshots, then checks exit codes, output and logs. Helpers build
 * data the way a client would. Stored compresses content, and WriteClientIndex lists entries with
 * MD5 thumbprints and CRCs of the stored bytes. WriteSnapshot encrypts that index and each file's
 * blob with Blowfish under the user key. ImportedAccount turns a snapshot into account data
 * through the server's queued import task. The tests cover snapshot verification, the briefcase
 * listing, file info, chain dumps, padding trimming, restore, conversion to Gen3 and export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Indexing;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Xunit;
using Xunit.Abstractions;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace StorageServer.Tests
{
    /// <summary>
    /// The tools for data in the legacy (pre-Gen3) formats: snapshots, the briefcase index,
    /// Blowfish data files and the conversion of a legacy account.
    /// </summary>
    public class LegacyToolsTests
    {
        /// <summary>
        /// The user key of every account made here; it is also passed as -Key on each run and used
        /// as the Blowfish key bytes of snapshots.
        /// </summary>
        private const string UserKey = "legacy key";
        private readonly ITestOutputHelper output;

        public LegacyToolsTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        /// <summary>
        /// Writes the command line, exit code and output to the test output, so a failing assertion
        /// can be traced to its run.
        /// </summary>
        private (int ExitCode, string Output) Run(params string[] args)
        {
            var result = ToolFixture.Run(args);
            output.WriteLine("> " + string.Join(" ", args) + " => " + result.ExitCode + Environment.NewLine + result.Output);
            return result;
        }

        /// <summary>
        /// Generation 1 makes the account a legacy one. The account directory is resolved through
        /// the account manager.
        /// </summary>
        private static (string Guid, string Dir, byte[] DataKey) LegacyAccount()
        {
            var (guid, dataKey) = ToolFixture.CreateAccount(UserKey, 1);
            return (guid, Garmevan.StoragePlatform.StorageServer.SSFactory.Instance.CreateAccountManager().GetAccountDirectory(guid), dataKey);
        }

        /// <summary>A file's data as a client stores it: compressed behind its format signature.</summary>
        private static byte[] Stored(byte[] content)
        {
            // Disposing the compression stream before ToArray is what puts all of the compressed
            // bytes into the buffer.
            var stored = new MemoryStream();
            using (var compressed = stored.Compress(true))
                compressed.Write(content, 0, content.Length);
            return stored.ToArray();
        }

        /// <summary>
        /// The MD5 of "C:\" plus the name, matching the PathData written for that file; "a.txt"
        /// hashes "C:\a.txt".
        /// </summary>
        private static byte[] PathHash(string name) => MD5.HashData(Encoding.UTF8.GetBytes(@"C:\" + name));

        /// <summary>
        /// A seed-load snapshot as a client writes it: per backup an index and each file's stored
        /// data by its path hash, under the user key.
        /// </summary>
        private static string WriteSnapshot(IDictionary<string, byte[]> files)
        {
            // The backup subfolder's name reappears below in the blob path and in the export path.
            string snapshot = ToolFixture.NewFolder("snapshot"), backup = Path.Combine(snapshot, "20240301101146");
            byte[] userKey = Encoding.UTF8.GetBytes(UserKey);
            Directory.CreateDirectory(backup);
            // WriteClientIndex compresses inside this stream, so the index is compressed and then
            // Blowfish-encrypted with the user key's UTF-8 bytes.
            WriteClientIndex(Storage.CreateFile(Path.Combine(backup, "Index.dat")).EncryptWithBlowfishCBC(userKey), files);
            foreach (var file in files)
            {
                // The blob's place comes from the path hash through the legacy bucket naming,
                // which can include a subfolder, so the folder is created first.
                string blob = Path.Combine(backup, Storage.GetLegacyBucketFileName(PathHash(file.Key), true));
                Directory.CreateDirectory(Path.GetDirectoryName(blob));
                byte[] stored = Stored(file.Value);
                using (var stream = Storage.CreateFile(blob).EncryptWithBlowfishCBC(userKey))
                    stream.Write(stored, 0, stored.Length);
            }
            return snapshot;
        }

        /// <summary>A client's index stream of the files (name under C:\ -> content), compressed.</summary>
        private static void WriteClientIndex(Stream stream, IDictionary<string, byte[]> files)
        {
            // The drive root entry, hashed as "C:" without a trailing backslash, comes before
            // every file.
            var entries = new List<IndexMetaEntry> { new IndexMetaEntry { PathData = "C:", Entry = new DirectoryEntry { PathHash = MD5.HashData(Encoding.UTF8.GetBytes("C:")) } } };
            foreach (var file in files)
            {
                // A file in a folder follows the folder's own entry, as a client lists it.
                string folder = file.Key.Contains('\\') ? file.Key[..file.Key.LastIndexOf('\\')] : null;
                if (folder != null && !entries.Any(e => e.PathData == @"C:\" + folder))
                    entries.Add(new IndexMetaEntry { PathData = @"C:\" + folder, Entry = new DirectoryEntry { PathHash = PathHash(folder) } });
                byte[] stored = Stored(file.Value);
                // The CRC covers the stored, compressed bytes and not the raw content; the data
                // itself goes to Stream.Null.
                var crc = new CrcStream(Stream.Null, false);
                crc.Write(stored, 0, stored.Length);
                entries.Add(new IndexMetaEntry
                {
                    PathData = @"C:\" + file.Key,
                    Entry = new FullFileEntry
                    {
                        PathHash = PathHash(file.Key),
                        Thumbprint = new Thumbprint(MD5.HashData(file.Value), file.Value.Length),
                        LocalSize = stored.Length,
                        LocalCrc = crc.Crc,
                    }
                });
            }
            using (var compressed = stream.Compress())
            {
                Index.SaveToClientStream(entries, Index.INDEX_VERSION_V3, compressed);
            }
        }

        [Fact]
        public void VerifySnapshotChecksEachFileOfASnapshotAgainstItsIndex()
        {
            // b.bin is 5000 zero bytes.
            var files = new Dictionary<string, byte[]> { { "a.txt", Encoding.UTF8.GetBytes("first file") }, { "b.bin", new byte[5000] } };
            string snapshot = WriteSnapshot(files);
            // The tool logs to the executable's own log; each run reads the log it wrote.
            string[] RunAndReadLog(int exitCode)
            {
                // Old logs are removed first, so the lines read back belong to this run only.
                if (Directory.Exists(ToolFixture.LogsFolder))
                    foreach (string file in Directory.GetFiles(ToolFixture.LogsFolder))
                        File.Delete(file);
                Assert.Equal(exitCode, Run("-VerifySnapshot", "-AccountDir=" + snapshot, "-Key=" + UserKey).ExitCode);
                // TrimEnd removes trailing whitespace, so the EndsWith checks below match exactly.
                return Directory.GetFiles(ToolFixture.LogsFolder, "StorageServerLog-*.log").SelectMany(File.ReadAllLines).Select(line => line.TrimEnd()).ToArray();
            }

            string[] log = RunAndReadLog(0);
            // Two files plus the C: folder give 3 entries.
            Assert.Contains(log, line => line.Contains(" INFO ") && line.EndsWith(" Summary: 2 new + 0 patches + 1 folder + 0 links = 3 total"));
            Assert.Contains(log, line => line.Contains(" INFO ") && line.EndsWith(" Result: All 1 snapshot(s) verified successfully"));
            // A key that does not open the index fails the run.
            Assert.Equal(1, Run("-VerifySnapshot", "-AccountDir=" + snapshot, "-Key=wrong key").ExitCode);

            // A changed file fails its CRC, and the run says so in its exit code.
            string blobB = Path.Combine(snapshot, "20240301101146", Storage.GetLegacyBucketFileName(PathHash("b.bin"), true));
            byte[] other = Stored(Encoding.UTF8.GetBytes("another content"));
            using (var stream = Storage.CreateFile(blobB).EncryptWithBlowfishCBC(Encoding.UTF8.GetBytes(UserKey)))
                stream.Write(other, 0, other.Length);
            log = RunAndReadLog(1);
            Assert.Contains(log, line => line.Contains(" WARN ") && line.Contains(" 1 file (") && line.EndsWith(") failed verification"));
            Assert.Contains(log, line => line.Contains(" ERROR ") && line.EndsWith(" Result: 1 of 1 snapshot(s) failed verification!"));
        }

        [Fact]
        public void BriefCaseListsTheFilesOfTheBriefCaseIndex()
        {
            var (_, accountDir, dataKey) = LegacyAccount();
            string index = Path.Combine(accountDir, "BriefCase", "Index.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(index));
            // Stored as the briefcase upload stores it: the client's index stream under the data key.
            WriteClientIndex(Storage.CreateFile(index).EncryptWithAesCBC(dataKey), new Dictionary<string, byte[]> { { "brief.doc", new byte[] { 1 } } });

            var (exitCode, text) = Run("-BriefCase", "-AccountDir=" + accountDir, "-Key=" + UserKey);
            Assert.Equal(0, exitCode);
            // The header line is followed by one line per entry in index order: the drive root,
            // then the file.
            Assert.Equal("BriefCase index entries:" + Environment.NewLine + "C:" + Environment.NewLine + @"C:\brief.doc" + Environment.NewLine, text);
        }

        /// <summary>A legacy account with the files of a seed-load snapshot, imported by the server's snapshot import task.</summary>
        private static (string AccountDir, string Account, string Key) ImportedAccount(IDictionary<string, byte[]> files)
        {
            var (guid, accountDir, _) = LegacyAccount();
            string snapshot = WriteSnapshot(files);
            // Queues the import with SnapshotDir pointing at the snapshot and requires the queue
            // to finish it as Completed.
            var taskManager = Garmevan.StoragePlatform.StorageServer.SSFactory.Instance.CreateTaskManager<Garmevan.StoragePlatform.StorageServer.Interface.ISSTaskManager>();
            Assert.Equal(Garmevan.StoragePlatform.Common.Enums.TaskStatus.Completed, ToolFixture.RunQueue(
                taskManager.QueueTask(Garmevan.StoragePlatform.Common.Enums.StorageServerTasks.BackupSnapshotImport, guid, new Dictionary<string, string> { { "SnapshotDir", snapshot } })));
            return (accountDir, "-AccountDir=" + accountDir, "-Key=" + UserKey);
        }

        private static byte[] Large()
        {
            // The fixed seed gives the same 50000 bytes on every run, so hashes and sizes stay
            // stable.
            byte[] large = new byte[50000];
            new Random(5).NextBytes(large);
            return large;
        }

        [Fact]
        public void LegacyDataToolsReadTheDataOfAnImportedSnapshot()
        {
            byte[] large = Large();
            var (accountDir, account, key) = ImportedAccount(new Dictionary<string, byte[]> { { "a.txt", Encoding.UTF8.GetBytes("first file") }, { "b.bin", large } });
            // The tool identifies the large file's data by its MD5 in hex and its length.
            string hash = "-Hash=" + Convert.ToHexString(MD5.HashData(large)), size = "-Size=" + large.Length;

            var (exitCode, info) = Run("-GetFileInfo", account, key, "-ClientFile=b.bin");
            Assert.Equal(0, exitCode);
            Assert.Contains(@"client path = C:\b.bin", info);
            Assert.Contains("filtered = False", info);

            string chain = Run("-DumpChain", account, key, hash, size).Output;
            Assert.Contains("On Disk        = True", chain);
            Assert.Contains("1 links found", chain);

            // The zeros after a legacy data file are trimmed.
            string dataFile = Path.Combine(accountDir, "Data", new Thumbprint(MD5.HashData(large), large.Length).GetFileName());
            long length = new FileInfo(dataFile).Length;
            // Appends 16 zero bytes, which the tool should remove.
            using (var stream = new FileStream(dataFile, FileMode.Append))
                stream.Write(new byte[16]);
            string fixOutput = Run("-FixPadding", account, key).Output;
            // Captures the number of bytes trimmed and the resulting length from the tool's
            // message.
            var trimmed = System.Text.RegularExpressions.Regex.Match(fixOutput,
                $"Trimming {Path.GetRelativePath(Path.Combine(accountDir, "Data"), dataFile)} by (\\d+) bytes \\(to (\\d+)\\)");
            // The files of the data folder that are no data file (the small-file container, the data index) are skipped quietly.
            Assert.DoesNotContain("Error while processing", fixOutput);
            Assert.True(trimmed.Success);
            // At least the 16 appended bytes; more can go if the file already ended in zeros.
            Assert.True(int.Parse(trimmed.Groups[1].Value) >= 16);
            Assert.Equal(long.Parse(trimmed.Groups[2].Value), new FileInfo(dataFile).Length);
            // After trimming, the file is never longer than before and stays a multiple of 8,
            // Blowfish's block size.
            Assert.True(new FileInfo(dataFile).Length <= length && new FileInfo(dataFile).Length % 8 == 0);
        }

        [Fact]
        public void ImportedLegacyDataRestoresAndConvertsToGen3()
        {
            byte[] large = Large();
            // d.bin is the first 3000 bytes of the large file; c.txt and d.bin sit in a subfolder.
            var files = new Dictionary<string, byte[]> { { "a.txt", Encoding.UTF8.GetBytes("first file") }, { "b.bin", large }, { @"sub\c.txt", Encoding.UTF8.GetBytes("in a folder") }, { @"sub\d.bin", large[..3000] } };
            var (accountDir, account, key) = ImportedAccount(files);

            string restored = Path.Combine(ToolFixture.NewFolder("restore"), "b.bin");
            // Restores by MD5 and size into a fresh folder and compares the result byte for byte.
            Assert.Equal(0, Run("-RestoreTo", account, key, "-Hash=" + Convert.ToHexString(MD5.HashData(large)), "-Size=" + large.Length, "-Output=" + restored).ExitCode);
            Assert.Equal(large, File.ReadAllBytes(restored));

            Assert.Equal(0, Run("-ConvertData", account, key).ExitCode);
            // Conversion records generation 3 in the account's Settings.txt.
            Assert.Equal(3, new Garmevan.StoragePlatform.StorageServer.AccountSettings(Path.Combine(accountDir, "Settings.txt")).Generation);

            // The converted account is read as Gen3 only: its legacy index is gone.
            var (exitCode, info) = Run("-GetFileInfo", account, key, "-ClientFile=b.bin");
            Assert.Equal(0, exitCode);
            // The Gen3 path is written with forward slashes.
            Assert.Contains("client path = C:/b.bin", info);
            // The Backups folder has no files left at its top level.
            Assert.Empty(Directory.GetFiles(Path.Combine(accountDir, "Backups")));

            // Every file of the converted account restores as it was, the small one and those in the folder too.
            string export = ToolFixture.NewFolder("export");
            // Exporting from C: with all dates writes each file under the export folder, the
            // backup's folder name, C_, and its path with forward slashes.
            Assert.Equal(0, Run("-GetFileInfo", account, key, "-ClientFile=C:", "-ExportChain=" + export, "-ExportDate=all").ExitCode);
            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(export, "20240301101146", "C_", file.Key.Replace('\\', '/'))));
        }

        [Fact]
        public void ConvertDataConvertsALegacyAccountInThisProcess()
        {
            // A legacy account with no imported data still converts successfully.
            var (guid, accountDir, _) = LegacyAccount();

            Assert.Equal(0, Run("-ConvertData", "-AccountDir=" + accountDir, "-Key=" + UserKey).ExitCode);
            Assert.Equal(3, new Garmevan.StoragePlatform.StorageServer.AccountSettings(Path.Combine(accountDir, "Settings.txt")).Generation);
            // It ran to its end: its task file is archived as completed.
            Assert.Contains(Directory.GetFiles(Garmevan.StoragePlatform.StorageServer.SSGlobals.Settings.CompletedTaskPath, "*.ConvertData").Select(File.ReadAllText),
                task => task.Contains("AccountGuid=" + guid) && task.Contains("Status=Completed"));
        }
    }
}
