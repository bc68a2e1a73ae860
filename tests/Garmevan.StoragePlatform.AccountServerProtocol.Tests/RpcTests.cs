/*
 * Calls the account server's XML-RPC endpoint the way the console does. ConsoleClient declares
 * each remote method as a typed proxy call, and RpcTests builds one client for each user and user
 * agent against the running AccountServerHost on loopback over HTTPS. The constructor replaces the
 * process-wide certificate validation callback and Dispose restores it, so the server's own
 * certificate is accepted while a test runs. Most tests create uniquely named groups, users or
 * servers so that they do not collide with data from other runs. Some tests first seed rows
 * directly through StoragePlatformEntities. Background work, such as the task queue and the
 * database backup, is awaited by polling for up to 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>The console's side: the calls the tests make, as the project's XML-RPC client proxies declare them.</summary>
    internal sealed class ConsoleClient : SPXmlRpcClient
    {
        /// <summary>A current console: it names itself with a version above the server's.</summary>
        public static readonly string CurrentConsole = "SPConsole/" + new Version(Math.Max(ASGlobals.Version.Major, 18) + 1, 0) + " (brandid=A5BP)";

        /// <summary>
        /// The User-Agent header carries the console name and version that the server checks; tests
        /// pass older versions to reach its version rules.
        /// </summary>
        public ConsoleClient(string url, string username, string password, string userAgent)
            : base(url, username, password)
        {
            Headers.Add("User-Agent", userAgent);
        }

        /// <summary>
        /// Each proxy passes its own C# name to Invoke, and the XmlRpcMethod attribute maps that
        /// method to the remote name, such as service.SPLogin; the object result is then cast to
        /// the declared type.
        /// </summary>
        [XmlRpcMethod("service.SPLogin")] public AccessRights SPLogin() => (AccessRights)Invoke(nameof(SPLogin));
        [XmlRpcMethod("service.MonitorServer")] public string MonitorServer(XmlRpcStruct server) => (string)Invoke(nameof(MonitorServer), server);
        [XmlRpcMethod("service.GetAllServers")] public ServerInfo[] GetAllServers(string groupPassword) => (ServerInfo[])Invoke(nameof(GetAllServers), groupPassword);
        [XmlRpcMethod("service.GetStorageServers")] public StorageServerInfo[] GetStorageServers() => (StorageServerInfo[])Invoke(nameof(GetStorageServers));
        [XmlRpcMethod("service.RemoveFileServer")] public string RemoveFileServer(XmlRpcStruct server) => (string)Invoke(nameof(RemoveFileServer), server);
        [XmlRpcMethod("service.AddGroup")] public string AddGroup(string groupName, string createKey, string password) => (string)Invoke(nameof(AddGroup), groupName, createKey, password);
        [XmlRpcMethod("service.GetGroups")] public string[] GetGroups(string groupPassword) => (string[])Invoke(nameof(GetGroups), groupPassword);
        [XmlRpcMethod("service.GetGroupsInfo")] public GroupInfo[] GetGroupsInfo(string parentGroup) => (GroupInfo[])Invoke(nameof(GetGroupsInfo), parentGroup);
        [XmlRpcMethod("group.SetMaximumUsers")] public string SetMaximumUsers(string groupName, int maxAccounts, string groupPassword) => (string)Invoke(nameof(SetMaximumUsers), groupName, maxAccounts, groupPassword);
        [XmlRpcMethod("group.GetSettings")] public GroupInfo GetSettings(string groupName, string groupPassword) => (GroupInfo)Invoke(nameof(GetSettings), groupName, groupPassword);
        /// <summary>
        /// The remote call returns nothing usable here, so the result of Invoke is discarded.
        /// </summary>
        [XmlRpcMethod("group.RenameGroup")] public void RenameGroup(string groupName, string newName, string groupPassword) => Invoke(nameof(RenameGroup), groupName, newName, groupPassword);
        [XmlRpcMethod("service.RemoveGroup")] public string RemoveGroup(string groupName) => (string)Invoke(nameof(RemoveGroup), groupName);
        [XmlRpcMethod("group.AddPlugins")] public string AddPlugins(string groupName, int pluginNr, int quantity, string groupPassword) => (string)Invoke(nameof(AddPlugins), groupName, pluginNr, quantity, groupPassword);
        [XmlRpcMethod("group.RemovePlugins")] public string RemovePlugins(string groupName, int pluginNr, int quantity, string groupPassword) => (string)Invoke(nameof(RemovePlugins), groupName, pluginNr, quantity, groupPassword);
        [XmlRpcMethod("group.GetPluginInformation")] public LegacyPluginInfo[] GetPluginInformation(string groupName, string groupPassword) => (LegacyPluginInfo[])Invoke(nameof(GetPluginInformation), groupName, groupPassword);
        [XmlRpcMethod("group.CreateAccount")] public string CreateAccount(string groupName, string userName, string userPass, string userKey, int limit, string password) => (string)Invoke(nameof(CreateAccount), groupName, userName, userPass, userKey, limit, password);
        [XmlRpcMethod("group.CheckUsers")] public string[] CheckUsers(string groupName, string[] userNames, string groupPassword) => (string[])Invoke(nameof(CheckUsers), groupName, userNames, groupPassword);
        [XmlRpcMethod("group.UpdateUsersLimit")] public ErrorMessages[] UpdateUsersLimit(string groupName, string[] userNames, int newLimit, string password) => (ErrorMessages[])Invoke(nameof(UpdateUsersLimit), groupName, userNames, newLimit, password);
        [XmlRpcMethod("group.GetUserDataList")] public AccountInfo[] GetUserDataList(string groupName, string userName, string groupPassword) => (AccountInfo[])Invoke(nameof(GetUserDataList), groupName, userName, groupPassword);
        [XmlRpcMethod("service.AddUserAccess2")] public string AddUserAccess2(string userName, string fullName, string description, string password, bool admin, bool tenantOwner, string adminGroup) => (string)Invoke(nameof(AddUserAccess2), userName, fullName, description, password, admin, tenantOwner, adminGroup);
        [XmlRpcMethod("service.GetUserAccess")] public UserAccessInfo[] GetUserAccess() => (UserAccessInfo[])Invoke(nameof(GetUserAccess));
        [XmlRpcMethod("service.RemoveUserAccess")] public string RemoveUserAccess(string userName) => (string)Invoke(nameof(RemoveUserAccess), userName);
        [XmlRpcMethod("service.StartTasks")] public string StartTasks(string taskFile, string taskParams) => (string)Invoke(nameof(StartTasks), taskFile, taskParams);
        [XmlRpcMethod("service.BackupDatabase")] public string BackupDatabase() => (string)Invoke(nameof(BackupDatabase));
        [XmlRpcMethod("service.RestoreDatabase")] public string RestoreDatabase() => (string)Invoke(nameof(RestoreDatabase));
        [XmlRpcMethod("reports.CreateReportRequest")] public string CreateReportRequest(byte[] request) => (string)Invoke(nameof(CreateReportRequest), request);
        [XmlRpcMethod("reports.GetReportRequests")] public string[] GetReportRequests() => (string[])Invoke(nameof(GetReportRequests));
        [XmlRpcMethod("reports.DeleteReportRequest")] public string DeleteReportRequest(string uid) => (string)Invoke(nameof(DeleteReportRequest), uid);
        /// <summary>
        /// The array is cast to object so that it travels as one array argument instead of being
        /// spread over Invoke's params array as one parameter per name.
        /// </summary>
        [XmlRpcMethod("service.GetVariableValues")] public XmlRpcStruct GetVariableValues(string[] variables) => (XmlRpcStruct)Invoke(nameof(GetVariableValues), (object)variables);
        [XmlRpcMethod("service.SetVariableValues")] public string SetVariableValues(XmlRpcStruct nameValues) => (string)Invoke(nameof(SetVariableValues), nameValues);
        [XmlRpcMethod("service.AddUserAccess3")] public string AddUserAccess3(string userName, CreateUserAccessInfo info) => (string)Invoke(nameof(AddUserAccess3), userName, info);
        [XmlRpcMethod("service.GetAuditTrail")] public AuditTrail[] GetAuditTrail(DateTime afterDate, string auditType) => (AuditTrail[])Invoke(nameof(GetAuditTrail), afterDate, auditType);
    }

    /// <summary>
    /// The console's jobs at /RPC2 (ASXmlRpcService) on the running account server (AccountServerHost: the program's
    /// container behind its activation check, on loopback), called through the project's XML-RPC client.
    /// </summary>
    [Collection(TestSettings.Collection)]
    public class RpcTests : IDisposable
    {
        /// <summary>
        /// xUnit passes the host in through the constructor; its Port builds every client's URL.
        /// </summary>
        private readonly AccountServerHost server;
        /// <summary>
        /// The process-wide callback in force before this test; Dispose puts it back.
        /// </summary>
        private readonly RemoteCertificateValidationCallback savedValidation;

        public RpcTests(AccountServerHost server)
        {
            this.server = server;

            // The console trusts the server's own certificate; any other goes to the program's check.
            savedValidation = ServicePointManager.ServerCertificateValidationCallback;
            // A certificate whose hash string equals the thumbprint of Globals.ServerCertificate
            // is accepted. Any other certificate is judged by ServerCertificateHelper.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert?.GetCertHashString() == Globals.ServerCertificate?.Thumbprint || ServerCertificateHelper.OnServerCertificateValidation(sender, cert, chain, errors);
        }

        public void Dispose()
        {
            // Restoring the callback keeps the override from leaking into tests that run later in
            // the process.
            ServicePointManager.ServerCertificateValidationCallback = savedValidation;
        }

        /// <summary>A console (or another caller) logged in as the user (the built-in admin by default).</summary>
        private ConsoleClient Console(string user = "admin", string password = TestSettings.AdminPassword, string userAgent = null)
        {
            // Each call builds a new client, so clients with different credentials or user agents
            // can share one server. By default the agent is CurrentConsole: for a server whose
            // major version is 20 it reads SPConsole/21.0 followed by the brand suffix.
            return new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", user, password, userAgent ?? ConsoleClient.CurrentConsole);
        }

        /// <summary>
        /// Eight hex digits of a fresh GUID keep names distinct between runs, since the database
        /// keeps earlier runs' rows.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void LoginGivesTheAdminItsRightsAndRefusesAWrongPassword()
        {
            AccessRights rights = Console().SPLogin();
            Assert.True(rights.admin);
            // The page size in the login reply mirrors the server's XmlRpcPageSize setting.
            Assert.Equal(ASGlobals.Settings.XmlRpcPageSize, rights.defaultPageSize);

            // A wrong password fails at the HTTP layer with status 401, not as an XML-RPC fault.
            var refused = Assert.Throws<WebException>(() => Console("admin", "wrong").SPLogin());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void AServerIsMonitoredListedAndRemoved()
        {
            var console = Console();
            // Random ports from 20000 to 29999 keep this entry apart from servers that earlier
            // runs registered.
            int port = 20000 + new Random().Next(10000);
            var address = new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", port } };

            Assert.Equal("OK", console.MonitorServer(address));
            // Monitoring the same host and port again is answered with a message, not a fault.
            Assert.Equal("Server is already monitored by the account server", console.MonitorServer(address));
            // A null group password is passed to the list call.
            Assert.Contains(console.GetAllServers(null), s => s.Ip == "127.0.0.1" && s.Port == port && s.ServerType == (int)PresetServerType.StorageServer);
            Assert.Contains(console.GetStorageServers(), s => s.ip == "127.0.0.1" && s.port == port);

            // The server is removed by host and port alone, with no type field.
            Assert.Equal("OK", console.RemoveFileServer(new XmlRpcStruct { { "host", "127.0.0.1" }, { "port", port } }));
            Assert.DoesNotContain(console.GetAllServers(null), s => s.Ip == "127.0.0.1" && s.Port == port);
        }

        [Fact]
        public void AGroupIsAddedChangedRenamedAndRemoved()
        {
            var console = Console();
            string name = Unique("rpc group ");
            // The new group is created with an empty password.
            Assert.Equal("OK", console.AddGroup(name, "create-key", string.Empty));
            Assert.Contains(name, console.GetGroups(null));

            Assert.Equal("OK", console.SetMaximumUsers(name, 7, null));
            Assert.Equal(7, console.GetSettings(name, null).maxUsers);
            Assert.Contains(console.GetGroupsInfo("\\"), g => g.name == name && g.maxUsers == 7);

            string renamed = name + " renamed";
            // The rename returns nothing; it is shown to have worked when RemoveGroup succeeds
            // under the new name.
            console.RenameGroup(name, renamed, null);
            Assert.Equal("OK", console.RemoveGroup(renamed));
            Assert.DoesNotContain(renamed, console.GetGroups(null));

            // Removing a group that no longer exists raises a fault instead of returning a
            // message.
            var fault = Assert.Throws<XmlRpcFaultException>(() => console.RemoveGroup(renamed));
            Assert.Contains("does not exist", fault.FaultString);
        }

        [Fact]
        public void LicencesAreAllocatedToAGroupAndTakenBack()
        {
            // Random.Next(99) yields 0 to 98, so the licence number lies between 900 and 998.
            int licenceNr = 900 + new Random().Next(99);
            using (var db = new StoragePlatformEntities())
            {
                // The plugin row is inserted only if it is missing, so repeated runs reuse the
                // number without adding a duplicate.
                if (!db.Plugin.Any(p => p.LicenceNr == licenceNr))
                {
                    db.Plugin.Add(new Features { LicenceNr = licenceNr, ShortName = "RPC" + licenceNr, Description = "RPC test plugin", IsPlugin = true });
                    db.SaveChanges();
                }
            }

            var console = Console();
            string group = Unique("rpc licences ");
            console.AddGroup(group, "create-key", string.Empty);

            Assert.Equal("OK", console.AddPlugins(group, licenceNr, 5, null));
            // Five licences are allocated, and removing two below leaves 5 − 2 = 3.
            Assert.Equal(5, console.GetPluginInformation(group, null).Single(p => p.constant == licenceNr).allocated);
            Assert.Equal("OK", console.RemovePlugins(group, licenceNr, 2, null));
            Assert.Equal(3, console.GetPluginInformation(group, null).Single(p => p.constant == licenceNr).allocated);
        }

        [Fact]
        public void AnAccountIsCreatedListedAndItsLimitChanged()
        {
            var console = Console();
            // Random ports from 30000 to 39999 keep this storage server apart from the one in the
            // monitoring test.
            int port = 30000 + new Random().Next(10000);
            console.MonitorServer(new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", port } });
            string group = Unique("rpc accounts ");
            console.AddGroup(group, "create-key", string.Empty);
            using (var db = new StoragePlatformEntities())
            {
                // The group is tied to the new storage server through the database, and no proxy
                // call makes that link here.
                var storageServer = db.BackupServer.Single(s => s.IP == "127.0.0.1" && s.Port == port && !s.Deleted);
                db.BackupGroup.Single(g => g.Name == group && !g.Deleted).BackupServerId = storageServer.Id;
                db.SaveChanges();
            }

            // The checks on the account's name come first.
            var fault = Assert.Throws<XmlRpcFaultException>(() => console.CreateAccount(group, "ab", "password", "account-key", 0, null));
            // A two-character name is refused with a fault before the account is created.
            Assert.Contains("at least 3 characters", fault.FaultString);

            // The reply is the new account's GUID as a string.
            string guid = console.CreateAccount(group, "laptop", "password", "account-key", 0, null);
            Assert.True(Guid.TryParse(guid, out _), guid);
            // CheckUsers returns only the names that exist in the group, so the unknown name is
            // dropped.
            Assert.Equal(new[] { "laptop" }, console.CheckUsers(group, new[] { "laptop", "no such account" }, null));

            // An empty result means that no user reported an error.
            Assert.Empty(console.UpdateUsersLimit(group, new[] { "laptop" }, 2048, null));
            // The group is fresh, so it holds only this one account.
            var account = Assert.Single(console.GetUserDataList(group, null, null));
            Assert.Equal(guid, account.accountGuid);
            Assert.Equal(2048, account.limit);
        }

        [Fact]
        public void AConsoleUserIsAddedLogsInAndIsRemoved()
        {
            var console = Console();
            string user = Unique("rpcuser");
            // The two false arguments give a user who is neither an administrator nor a tenant
            // owner, and who has no admin group.
            Assert.Equal("OK", console.AddUserAccess2(user, "RPC User", "made by the test", "Pa55word!x", false, false, null));
            Assert.Contains(console.GetUserAccess(), u => u.name == user && u.fullName == "RPC User");

            // Logging in with the new credentials returns the new user's name.
            Assert.Equal(user, Console(user, "Pa55word!x").SPLogin().userName);

            Assert.Equal("OK", console.RemoveUserAccess(user));
            // After removal the login fails at the HTTP layer, just as with a wrong password.
            Assert.Throws<WebException>(() => Console(user, "Pa55word!x").SPLogin());
        }

        [Fact]
        public void AStartedTaskIsRunByTheQueueAndAConversionWithoutAnAccountIsRefused()
        {
            var console = Console();
            string group = Unique("rpc task ");
            console.AddGroup(group, "create-key", string.Empty);
            // The task parameters need the group's numeric id, not its name.
            int groupId = console.GetSettings(group, null).id;

            // The console starts a task of the account server's queue; the server manager runs it.
            Assert.Equal("OK", console.StartTasks(Guid.NewGuid() + "." + AccountServerTasks.RemoveGroup, "GroupId=" + groupId));
            // The group is polled every 250 ms for up to 30 s; the loop stops as soon as the group
            // is gone, and the assertion after it decides the outcome.
            var clock = Stopwatch.StartNew();
            while (console.GetGroups(null).Contains(group) && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(250);
            }
            Assert.DoesNotContain(group, console.GetGroups(null));

            // A conversion task without an AccountGuid parameter is refused at once, with a fault
            // that names the missing key.
            var fault = Assert.Throws<XmlRpcFaultException>(() => console.StartTasks("convert.QueueTask", "Task=ConvertData"));
            Assert.Contains("AccountGuid", fault.FaultString);
        }

        [Fact]
        public void TheDatabaseIsBackedUpAndARestoreWithNoStorageServerIsRefused()
        {
            var console = Console();
            // One second is taken off the start time so that the write time of a backup made
            // straight away still counts as new.
            var started = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal("OK", console.BackupDatabase());

            // The backup runs in the background and writes the database's backup beside the server's files.
            string backupFolder = ASGlobals.Settings.ServerBackupPath;
            // Passes once the folder exists and holds a file matching the backup pattern that was
            // written after the start.
            bool Written() => Directory.Exists(backupFolder) && Directory.GetFiles(backupFolder, "AccountServer_*.ServerBackup.bak").Any(f => File.GetLastWriteTimeUtc(f) >= started);
            var clock = Stopwatch.StartNew();
            // The check runs every 200 ms for up to 30 s, because the backup finishes after the
            // call has already returned OK.
            while (!Written() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            Assert.True(Written());

            // Without a storage server the restore is refused, with a fault that names
            // StorageServer.
            var fault = Assert.Throws<XmlRpcFaultException>(() => console.RestoreDatabase());
            Assert.Contains("StorageServer", fault.FaultString);
        }

        [Fact]
        public void AReportRequestIsCreatedListedAndDeleted()
        {
            string report = Unique("RpcReport");
            using (var db = new StoragePlatformEntities())
            {
                // The report is seeded directly in the database, because a request must name a
                // report that exists.
                db.Report.Add(new Reports { Name = report, Description = "RPC test report", Category = "Test" });
                db.SaveChanges();
            }

            var console = Console();
            // The request is sent as UTF-8 bytes of XML, and the reply is the new request's uid.
            string uid = console.CreateReportRequest(Encoding.UTF8.GetBytes("<request><report>" + report + "</report><schedule>daily</schedule><mailTo>ops@example.com</mailTo></request>"));
            // Each listed request is one string that contains both its uid and its report name.
            Assert.Contains(console.GetReportRequests(), r => r.Contains(uid) && r.Contains(report));

            Assert.Equal("OK", console.DeleteReportRequest(uid));
            Assert.DoesNotContain(console.GetReportRequests(), r => r.Contains(uid));
        }

        [Fact]
        public void TheAuditTrailHoldsAGroupsChangesAndRefusesAnUnknownType()
        {
            var console = Console();
            // Five seconds are taken off the current time so that the audit entries written below
            // fall after the cutoff.
            DateTime before = DateTime.UtcNow.AddSeconds(-5);
            string group = Unique("rpc audit ");
            console.AddGroup(group, "create-key", string.Empty);
            console.RenameGroup(group, group + " renamed", null);

            // The rename appears in the group audit trail with the new name as its new value.
            Assert.Contains(console.GetAuditTrail(before, "Group"), a => a.newValue == group + " renamed");

            // An audit type the server does not know is refused with a fault instead of an empty
            // list.
            var fault = Assert.Throws<XmlRpcFaultException>(() => console.GetAuditTrail(before, "tenant"));
            Assert.Contains("Invalid audit type", fault.FaultString);
        }

        [Fact]
        public void AConsoleBelowVersion18Point1IsToldToUpgrade()
        {
            // A user agent that reports version 18.0.5 gets a fault when it logs in, not a login.
            var fault = Assert.Throws<XmlRpcFaultException>(() => Console(userAgent: "SPConsole/18.0.5 (brandid=A5BP)").SPLogin());
            Assert.Contains("Your Console is outdated", fault.FaultString);
        }

        [Fact]
        public void SettingsAreWrittenAndReadByNameAndOnlyAdministratorsReadThem()
        {
            var console = Console();
            string message = Unique("group message ");
            // Switching the clients' automatic update on also queues the task that passes it on (the account server's task manager).
            Assert.Equal("OK", console.SetVariableValues(new XmlRpcStruct { { "GroupMessage", message }, { "AutoUpdateBackupClient", "true" } }));

            // Names the server does not know come back as empty strings, not as faults.
            var values = console.GetVariableValues(new[] { "GroupMessage", "AutoUpdateBackupClient", "NoSuchSetting" });
            Assert.Equal(message, values["GroupMessage"]);
            // The flag is read back as "True", even though it was written as "true".
            Assert.Equal(bool.TrueString, values["AutoUpdateBackupClient"]);
            Assert.Equal(string.Empty, values["NoSuchSetting"]);

            // A console user who is no administrator may not read them.
            string user = Unique("rpcplain");
            // The user is created without administrator rights, so reading settings is refused.
            console.AddUserAccess2(user, "Plain", string.Empty, "Pa55word!x", false, false, null);
            var fault = Assert.Throws<XmlRpcFaultException>(() => Console(user, "Pa55word!x").GetVariableValues(new[] { "GroupMessage" }));
            Assert.Contains("denied", fault.FaultString);
        }

        [Fact]
        public void AReadOnlyUserGetsTheReadOnlyCallsAndIsRefusedAChange()
        {
            string user = Unique("rpcreader");
            // The readOnly flag of CreateUserAccessInfo is what limits this user to read-only
            // calls.
            Assert.Equal("OK", Console().AddUserAccess3(user, new CreateUserAccessInfo { fullName = "Reader", password = "Pa55word!x", readOnly = true }));

            var reader = Console(user, "Pa55word!x");
            // The rights list in the login reply holds lower-case method names.
            Assert.Contains("service.getplugininformation", reader.SPLogin().rights);
            // Any change, such as adding a group, is refused with a fault that says access is
            // denied.
            var fault = Assert.Throws<XmlRpcFaultException>(() => reader.AddGroup(Unique("rpc refused "), "create-key", string.Empty));
            Assert.Contains("denied", fault.FaultString);
        }

        [Fact]
        public void TheStorageMonitorLicenceIsLeftOutForCallersBeforeVersion16()
        {
            using (var db = new StoragePlatformEntities())
            {
                // Licence 75 is seeded only if it is missing, so repeated runs reuse the row.
                if (!db.Plugin.Any(p => p.LicenceNr == 75))
                {
                    db.Plugin.Add(new Features { LicenceNr = 75, ShortName = "SM", Description = "StorageMonitor", IsPlugin = true });
                    db.SaveChanges();
                }
            }

            var console = Console();
            string group = Unique("rpc monitor ");
            console.AddGroup(group, "create-key", string.Empty);
            console.AddPlugins(group, 75, 2, null);

            // The current console sees licence 75 in the group's plugin list.
            Assert.Contains(console.GetPluginInformation(group, null), p => p.constant == 75);
            // The same list, requested with a user agent reporting version 15.9, leaves licence 75
            // out.
            Assert.DoesNotContain(Console(userAgent: "SPConsole/15.9 (brandid=A5BP)").GetPluginInformation(group, null), p => p.constant == 75);
        }
    }
}
