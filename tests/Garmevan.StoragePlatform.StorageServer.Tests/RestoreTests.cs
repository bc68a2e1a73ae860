/*
 * Backs up files through the test client and checks that they come back unchanged in two ways. The
 * first is as whole-file data chunks from a restore agent started inside a client data chunk call.
 * The second is as files that the queued server restore task writes to a folder. The agent serves
 * from a background task and is stopped with Done before the call returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore;
using Renvinex.Utilities.Compression;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class RestoreTests
    {
        [Fact]
        public void RestoreAgentServesTheBackedUpBytesAsDataChunks()
        {
            var client = Gen3Client.Create("gen3 restore key");
            var files = Gen3BackupTests.Files(2);
            client.Backup(Gen3BackupTests.Date, files);

            // A restore session's first data chunk request starts the agent, as the client API does.
            client.Call("GET", "datachunk", new byte[0], () =>
            {
                CallContext callContext = Globals.CallContext;
                // The agent takes everything from the data chunk request's call context: the user
                // name, that user's cached data key and the session.
                var agent = new RestoreAgent(callContext.UserName, SSGlobals.DataKeyCache[callContext.UserName], callContext.Session, RestoreType.TemporaryRestore, null, 30);
                // Execute runs until Done is called below; the using then disposes the agent on
                // the long-running thread.
                var serving = Task.Factory.StartNew(() => { using (agent) agent.Execute(); }, TaskCreationOptions.LongRunning);
                SpinWait.SpinUntil(() => agent.ReadyForDataRequests, 10000);

                foreach (var content in files.Values)
                {
                    var thumbprint = Gen3Client.ThumbprintOf(content);
                    var restored = new MemoryStream();
                    // Offset 0 and the thumbprint's size ask for the whole file in a single chunk.
                    using (Stream chunk = agent.GetDataChunk(thumbprint, 0, thumbprint.Size, out CompressionFormat compression))
                    {
                        Assert.Equal(CompressionFormat.None, compression);
                        chunk.CopyTo(restored);
                    }
                    Assert.Equal(content, restored.ToArray());
                }

                // Done lets Execute return, so the serving task ends; the wait fails the test if
                // that takes more than ten seconds.
                agent.Done(true);
                Assert.True(serving.Wait(10000));
            });
        }

        [Fact]
        public void RestoreLocalOfAGen3BackupWritesItsFilesToTheTarget()
        {
            var client = Gen3Client.Create("gen3 local restore key");
            var files = Gen3BackupTests.Files(16);
            client.Backup(Gen3BackupTests.Date, files);
            // The target folder carries the account GUID, so each account restores into its own
            // folder under the fixture root.
            string target = Path.Combine(ServerFixture.Root, "Gen3Restore-" + client.AccountGuid);

            Assert.Equal(Common.Enums.TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.Restore, client.AccountGuid,
                new Dictionary<string, string> { { "Key", client.UserKey }, { "Path", "*" }, { "Target", target } }));

            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Directory.GetFiles(target, file.Key, SearchOption.AllDirectories).Single()));
        }
    }
}
