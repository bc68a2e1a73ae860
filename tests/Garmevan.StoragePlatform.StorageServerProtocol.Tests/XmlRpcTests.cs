/*
 * Calls the running server's XML-RPC service at /RPC2 through a typed client. As the admin it
 * checks the status, the login rights, a variable's value and the roll-up start; with a wrong
 * password it checks that a call throws.
 */
using System;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Structs;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>A client of the running server's XML-RPC service at /RPC2, in the form of the project's ClientXmlRpcClient.</summary>
    internal sealed class StorageServerXmlRpcClient : SPXmlRpcClient
    {
        /// <summary>
        /// Every call goes over HTTPS to the loopback port with these basic credentials.
        /// </summary>
        public StorageServerXmlRpcClient(int port, string username, string password)
            : base("https://127.0.0.1:" + port + "/RPC2", username, password)
        {
        }

        /// <summary>
        /// The attribute names the remote method; Invoke is given the C# method's name, which
        /// CookComputing's client maps to that remote name and to the method's return type.
        /// </summary>
        [XmlRpcMethod("service.Status")]
        public ServiceStatus Status() => (ServiceStatus)Invoke("Status");

        [XmlRpcMethod("service.MSLogin")]
        public AccessRights MSLogin() => (AccessRights)Invoke("MSLogin");

        [XmlRpcMethod("service.GetVariableValues")]
        public XmlRpcStruct GetVariableValues(string[] variables) => (XmlRpcStruct)Invoke("GetVariableValues", new object[] { variables });

        [XmlRpcMethod("service.StartRollup")]
        public string StartRollup() => (string)Invoke("StartRollup");

        [XmlRpcMethod("service.GetBackupDates")]
        public DateTime[] GetBackupDates(string accountGuid) => (DateTime[])Invoke("GetBackupDates", accountGuid);

        /// <summary>
        /// The backupclient methods are served at the same /RPC2 endpoint as the service ones.
        /// </summary>
        [XmlRpcMethod("backupclient.getDates")]
        public DateTime[] GetDates() => (DateTime[])Invoke("GetDates");

        [XmlRpcMethod("backupclient.getDirs")]
        public string[] GetDirs(DateTime backupDate) => (string[])Invoke("GetDirs", backupDate);

        [XmlRpcMethod("backupclient.getFiles")]
        public StorageServer.Structs.FileProperties[] GetFiles(DateTime backupDate, string path) => (StorageServer.Structs.FileProperties[])Invoke("GetFiles", backupDate, path);
    }

    public class XmlRpcTests
    {
        [Fact]
        public void ServiceMethodsAnswerTheAdminAndRefuseAWrongPassword()
        {
            RunningServer.UseClientSettings();
            using (var server = new RunningServer())
            {
                var admin = new StorageServerXmlRpcClient(server.Port, "admin", RunningServer.AdminPassword);
                Assert.False(string.IsNullOrEmpty(admin.Status().UpTime));
                Assert.True(admin.MSLogin().admin);

                // The value comes back as an object in the XML-RPC struct; Convert.ToString turns
                // it into text so it can be parsed as a GUID.
                XmlRpcStruct values = admin.GetVariableValues(new[] { "ServerGuid" });
                Assert.True(Guid.TryParse(Convert.ToString(values["ServerGuid"]), out _), "ServerGuid: " + values["ServerGuid"]);
                // "OK" is the string the server returns when the roll-up starts.
                Assert.Equal("OK", admin.StartRollup());

                var wrong = new StorageServerXmlRpcClient(server.Port, "admin", "not the password");
                // Any exception counts as the refusal, whatever type the client raises for it.
                Assert.ThrowsAny<Exception>(() => wrong.Status());
            }
        }
    }
}
