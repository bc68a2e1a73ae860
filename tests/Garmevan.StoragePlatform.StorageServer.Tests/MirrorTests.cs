/*
 * Calls MirrorRestore directly for an account holding two data files, with a list that names one
 * of them, and parses the answer as double-headed segments. After a first segment, which is
 * skipped, the answer carries pairs: a name/value list with FileName, then the content. The test
 * checks that the listed file is left out, while the other file and Settings.txt are sent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class MirrorTests
    {
        [Fact]
        public void MirrorAnswersARestoreWithTheFilesTheHomeServerLacks()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("mirror key");
            string accountDir = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
            Directory.CreateDirectory(Path.Combine(accountDir, "Data", "ab"));
            File.WriteAllBytes(Path.Combine(accountDir, "Data", "ab", "held"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(accountDir, "Data", "ab", "missing"), new byte[] { 4, 5, 6, 7 });

            var answer = new SegmentStream(new MirrorRestore(accountGuid).GetAccountDirContents(new List<string> { "Data\\ab\\held" }), SegmentHeaderFormat.Double);
            Assert.True(answer.MoveToNextSegment());
            var files = new Dictionary<string, byte[]>();
            // The loop stops when no further segment follows or when a zero-length segment is
            // read.
            while (answer.MoveToNextSegment() && answer.Length > 0)
            {
                string name = answer.ContentsAsString().ToNameValueList()["FileName"];
                Assert.True(answer.MoveToNextSegment());
                var content = new MemoryStream();
                answer.CopyTo(content);
                files[name] = content.ToArray();
            }

            Assert.DoesNotContain("Data\\ab\\held", files.Keys);
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, files["Data\\ab\\missing"]);
            Assert.Contains("Settings.txt", files.Keys);
        }
    }
}
