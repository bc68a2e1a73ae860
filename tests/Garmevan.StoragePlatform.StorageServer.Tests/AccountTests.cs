/*
 * Creates accounts on the storage server that ServerFixture provides, and checks what the server
 * keeps. The account has a directory with Settings.txt, is listed among all accounts and can be
 * found by group and name. Only the user key it was created with unwraps its data key. A settings
 * update with a wrong key gets AuthError. CreateAccount is also used by the other storage server
 * tests. It returns the guid and the unwrapped data key so they can compare against it. A
 * multiple-account update must not create an account the server does not already have.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class AccountTests
    {
        /// <summary>Creates an account as the account server does: its settings with a FixedKey that wraps a new data key in the user key.</summary>
        internal static (string Guid, byte[] DataKey) CreateAccount(string userKey, int generation = 1, Dictionary<string, string> extraSettings = null)
        {
            string root = ServerFixture.Root;
            string accountGuid = Guid.NewGuid().ToString();
            // A random 32-byte data key; the caller gets it back to compare with what
            // TryGetDataKey unwraps.
            byte[] dataKey = RandomNumberGenerator.GetBytes(32);
            // The dictionary ignores case, so an extra setting with the same name in any case
            // replaces the default.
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

            // Extras are applied after the defaults, so they can override Generation, Active or
            // any other default.
            foreach (var setting in extraSettings ?? new Dictionary<string, string>())
                settings[setting.Key] = setting.Value;

            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();
            // The account must be accepted with the same user key that wrapped the data key.
            Assert.Equal(SPResponseCode.OK, accountManager.UpdateAccountSettings(settings, Encoding.UTF8.GetBytes(userKey), false));
            return (accountGuid, dataKey);
        }

        [Fact]
        public void AccountIsCreatedAndOnlyItsOwnKeyOpensIt()
        {
            var (accountGuid, dataKey) = CreateAccount("user key 1");
            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();

            string accountDir = accountManager.GetAccountDirectory(accountGuid);
            Assert.True(File.Exists(Path.Combine(accountDir, "Settings.txt")));
            Assert.Contains(accountGuid, accountManager.GetAllAccountGuids());
            Assert.Equal(accountGuid, accountManager.GetAccountGuid("group", "account-" + accountGuid.Substring(0, 8)));

            // The right user key unwraps FixedKey back to the exact data key made in
            // CreateAccount.
            Assert.True(SSUtils.TryGetDataKey(accountGuid, Encoding.UTF8.GetBytes("user key 1"), out byte[] opened));
            Assert.Equal(dataKey, opened);

            Assert.False(SSUtils.TryGetDataKey(accountGuid, Encoding.UTF8.GetBytes("wrong key"), out _));
            var update = new Dictionary<string, string> { { "AccountGuid", accountGuid }, { "AccountName", "renamed" } };
            // A rename signed with the wrong key is refused as AuthError, not applied.
            Assert.Equal(SPResponseCode.AuthError, accountManager.UpdateAccountSettings(update, Encoding.UTF8.GetBytes("wrong key"), false));
        }

        [Fact]
        public void SettingsOfAnAccountThatIsNotHereAreNotTakenByTheMultipleUpdate()
        {
            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();
            string unknown = Guid.NewGuid().ToString();
            // Each string describes one account as Key=Value lines separated by CRLF.
            accountManager.UpdateSettingsForMultipleAccounts(new[] { "AccountGuid=" + unknown + "\r\nAccountName=x" });
            Assert.DoesNotContain(unknown, accountManager.GetAllAccountGuids());
        }
    }
}
