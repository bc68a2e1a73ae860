/*
 * Drives a running server through its HTTP API and the account service proxy. Two Gen3 accounts
 * are made and given local settings, then listed as JSON, as XML and by name. One account has its
 * key changed and the other is deleted. Each effect is read back over HTTP, and the delete is
 * checked by polling because the server carries it out in a queued task.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>The running server's accounts: api/storage/accounts and /sys/accounts (settings, key change, delete).</summary>
    public class AccountsTests
    {
        /// <summary>
        /// Fetches the account list as a JSON array, optionally filtered by a query string such as
        /// ?AccountName=...; any status but OK fails the test with the response body as its
        /// message.
        /// </summary>
        private static JArray StorageAccounts(RunningServer server, string query = "")
        {
            using (var client = server.Client())
            {
                var response = client.GetAsync("/api/storage/accounts" + query).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                return JArray.Parse(body);
            }
        }

        [Fact]
        public void AccountsAreListedRekeyedAndDeleted()
        {
            using (var server = new RunningServer())
            {
                var first = Gen3Agent.Create(server, "first key");
                var second = Gen3Agent.Create(server, "second key");
                // The account server's full update gives each account its local settings too.
                var accounts = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                // The settings text is CRLF-separated key=value lines; the last argument sets the
                // account type the same way.
                foreach (var agent in new[] { first, second })
                    accounts.UpdateAccount(null, agent.AccountGuid, agent.DataKey, "AccountGuid=" + agent.AccountGuid + "\r\nAccountName=account-" + agent.AccountGuid.Substring(0, 8) + "\r\nAccountGroup=group\r\nGeneration=3\r\n", "AccountType=Backup\r\n");

                var all = StorageAccounts(server);
                // The GUID is read under either casing of its field name, and both sides are
                // sorted so listing order does not matter.
                Assert.Equal(new[] { first.AccountGuid, second.AccountGuid }.OrderBy(g => g), all.Select(a => (string)a["AccountGuid"] ?? (string)a["accountGuid"]).OrderBy(g => g));
                using (var xml = server.Client())
                {
                    // With the Accept header cleared, the same endpoint answers in XML, one
                    // element per account.
                    xml.DefaultRequestHeaders.Accept.Clear();
                    var listed = System.Xml.Linq.XDocument.Parse(xml.GetAsync("/api/storage/accounts").Result.Content.ReadAsStringAsync().Result);
                    Assert.Equal(2, listed.Root.Elements().Count());
                }
                var named = StorageAccounts(server, "?AccountName=account-" + first.AccountGuid.Substring(0, 8));
                Assert.Equal(first.AccountGuid, (string)named.Single()["AccountGuid"] ?? (string)named.Single()["accountGuid"]);

                // The key change re-wraps the data key: only the new key opens the account afterwards.
                Assert.Equal(SPResponseCode.AuthError, accounts.ChangeAccountKey(first.AccountGuid, Encoding.UTF8.GetBytes("not the key"), null, Encoding.UTF8.GetBytes("new key")));
                // The wrong current key was refused without changing anything, so this call with
                // the right current key succeeds.
                Assert.Equal(SPResponseCode.OK, accounts.ChangeAccountKey(first.AccountGuid, Encoding.UTF8.GetBytes("first key"), null, Encoding.UTF8.GetBytes("new key")));
                using (var oldKey = server.Client(first.AccountGuid, "first key"))
                using (var newKey = server.Client(first.AccountGuid, "new key"))
                {
                    // The transport key request serves as a probe of which user key the server now
                    // accepts for the account.
                    string path = "/api/client/backups/" + new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc).ToString("yyyyMMddHHmmss") + "/transportkey";
                    Assert.Equal(HttpStatusCode.Unauthorized, oldKey.GetAsync(path).Result.StatusCode);
                    Assert.Equal(HttpStatusCode.OK, newKey.GetAsync(path).Result.StatusCode);
                }

                // A delete is queued; the server's task removes the account.
                using (var admin = server.Client())
                {
                    // NoContent only means the delete was accepted; the account disappears once
                    // the server's task has run.
                    Assert.Equal(HttpStatusCode.NoContent, admin.DeleteAsync("/sys/accounts/" + second.AccountGuid).Result.StatusCode);
                }
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                // Polls every half second for up to two minutes; the assertion below fails if two
                // accounts are still listed then.
                while (StorageAccounts(server).Count > 1 && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                Assert.Equal(first.AccountGuid, (string)StorageAccounts(server).Single()["AccountGuid"] ?? (string)StorageAccounts(server).Single()["accountGuid"]);
            }
        }
    }
}
