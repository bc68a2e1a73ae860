/*
 * Checks the two outcomes of the AccountMove task. A move to the fixture's other volume copies the
 * account's data and settings to <volume>\<account guid>, removes the source directory and makes
 * the account manager resolve the new path. A move to a folder that is not a server volume leaves
 * the account's settings where they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class MoveTests
    {
        [Fact]
        public void AccountMovesToTheOtherVolumeWithItsData()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("move key");
            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();
            string source = accountManager.GetAccountDirectory(accountGuid);
            // A 100000-byte random file nested two folders deep under Data checks that the folder
            // structure moves along with the content.
            string relativeDataFile = Path.Combine("Data", "0a", "1b", "0a1b2c3d4e5f");
            byte[] content = new byte[100000];
            new Random(3).NextBytes(content);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, relativeDataFile)));
            File.WriteAllBytes(Path.Combine(source, relativeDataFile), content);
            // The target is whichever of the fixture's two volumes does not already hold the
            // account.
            string targetVolume = source.StartsWith(ServerFixture.Volume1) ? ServerFixture.Volume2 : ServerFixture.Volume1;

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.AccountMove, accountGuid,
                new Dictionary<string, string> { { "StorageVolume", targetVolume } }));

            string target = Path.Combine(targetVolume, accountGuid);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(target, relativeDataFile)));
            Assert.True(File.Exists(Path.Combine(target, "Settings.txt")));
            Assert.False(Directory.Exists(source));
            Assert.Equal(target, accountManager.GetAccountDirectory(accountGuid));
        }

        [Fact]
        public void MoveToAVolumeTheServerDoesNotHaveLeavesTheAccount()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("move key 2");
            string source = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);

            // The task's status is not asserted here; the test only checks that the account's
            // files are left in place.
            ServerFixture.RunQueuedTask(StorageServerTasks.AccountMove, accountGuid,
                new Dictionary<string, string> { { "StorageVolume", Path.Combine(ServerFixture.Root, "NotAVolume") } });

            Assert.True(File.Exists(Path.Combine(source, "Settings.txt")));
        }
    }
}
