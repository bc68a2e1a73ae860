using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Renvinex.Utilities.Streams;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>
    /// The legacy binary client protocol of the running server (SSCommsManager.BinaryRequest): after
    /// TLS, the protocol version byte, the argument string and the client's XML request, each with its
    /// 32-bit length.
    /// </summary>
    public class LegacyProtocolTests
    {
        private static int Send(RunningServer server, Gen3Agent account, SSClientRequestCommand command, string userKey)
        {
            string request = "<request requestID='" + (int)command + "' name='Login'/>" +
                "<user name='legacy' key='" + userKey + "' password='' groupname='group'/>" +
                "<property name='assignedname' value='" + account.AccountGuid + "'/>" +
                "<app version='V6.3' producttype='SE' title='Legacy client' brand='A5BP' servicepack='0' build='0'/>";
            using (var tcp = new TcpClient("127.0.0.1", server.Port))
            using (var ssl = new SslStream(tcp.GetStream(), false, ServerCertificateHelper.OnServerCertificateValidation))
            {
                ssl.AuthenticateAsClient("127.0.0.1");
                ssl.ReadTimeout = 60000;
                ssl.WriteByte((byte)Globals.MaxProtocolVersion);
                byte[] args = Encoding.UTF8.GetBytes("key=" + userKey);
                ssl.WriteInt32(args.Length);
                ssl.Write(args, 0, args.Length);
                byte[] body = Encoding.UTF8.GetBytes(request);
                ssl.WriteInt32(body.Length);
                ssl.Write(body, 0, body.Length);
                ssl.Flush();
                return ssl.ReadByte();
            }
        }

        [Fact]
        public void LoginOfALegacyAccountChecksItsUserKey()
        {
            using (var server = new RunningServer())
            {
                var account = Gen3Agent.Create(server, "legacy key", 1);
                Assert.Equal((int)SPResponseCode.Authenticated, Send(server, account, SSClientRequestCommand.Login, "legacy key"));
                Assert.Equal(13, Send(server, account, SSClientRequestCommand.Login, "wrong key"));

                // A Gen3 account is not served by the Gen1 requests.
                var gen3 = Gen3Agent.Create(server, "gen3 key", 3);
                Assert.Equal(8, Send(server, gen3, SSClientRequestCommand.Login, "gen3 key"));
            }
        }
    }
}
