/*
 * Parses raw HTTP/1.1 bytes with SPHttpRequest.Read and writes answers through SPHttpResponse into
 * memory streams, so no socket is involved. The tests cover the interim 100 Continue and the
 * protocol switch, and how a request's body is bounded when Content-Length is absent. They also
 * check content negotiation for a lazily built sequence and how BackupLayoutDetail picks its
 * backup type.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Indexing;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    public class HttpResponseTests
    {
        [Fact]
        public void UpgradeAnswersContinueThenSwitchesProtocolsOnTheOpenConnection()
        {
            // The request asks for a continue and an upgrade and announces a 10-byte body that
            // isn't present; only its headers matter here.
            var requestBytes = Encoding.ASCII.GetBytes("POST /backup HTTP/1.1\r\nHost: x\r\nExpect: 100-continue\r\nConnection: Upgrade\r\nContent-Length: 10\r\n\r\n");
            var request = SPHttpRequest.Read(new MemoryStream(requestBytes));
            var connection = new MemoryStream();
            var response = new SPHttpResponse(connection, request);

            response.Write100ContinueIfExpected();
            // The second call must write nothing, because the expected output holds a single 100
            // Continue line.
            response.Write100ContinueIfExpected();
            response.StatusCode = SPHttpCode.SwitchingProtocols;
            response.Upgrade = true;
            response.WriteHeaders(response.DirectStream);
            // The headers were already written straight to the connection, so Send must not add a
            // second status line, which the index comparison below checks.
            response.Send();

            string written = Encoding.ASCII.GetString(connection.ToArray());
            Assert.StartsWith("HTTP/1.1 100 Continue\r\n\r\nHTTP/1.1 101 ", written);
            Assert.Contains("Connection: Upgrade\r\n\r\n", written);
            Assert.Equal(written.IndexOf("HTTP/1.1 101"), written.LastIndexOf("HTTP/1.1 "));
        }

        [Fact]
        public void RequestHeadersGiveTheBodyAndAcceptTheirDefaults()
        {
            // Without Content-Length a PUT's body runs to the end of the stream, and the
            // connection is not kept alive.
            var put = SPHttpRequest.Read(new MemoryStream(Encoding.ASCII.GetBytes("PUT /sys/accounts/data/files HTTP/1.1\r\nHost: x\r\n\r\nsegments of files")));
            Assert.Equal("segments of files", new StreamReader(put.InputStream).ReadToEnd());
            Assert.False(put.KeepAlive);

            // A GET without Content-Length gets an empty body and keep-alive, leaving the
            // following request's bytes unread; a missing Accept header reads as the empty string.
            var get = SPHttpRequest.Read(new MemoryStream(Encoding.ASCII.GetBytes("GET /sys/server/guid HTTP/1.1\r\nHost: x\r\n\r\nGET /next HTTP/1.1")));
            Assert.Equal(string.Empty, new StreamReader(get.InputStream).ReadToEnd());
            Assert.True(get.KeepAlive);
            Assert.Equal(string.Empty, get.Accept);
        }

        private static IEnumerable<string> Names()
        {
            yield return "a1";
            yield return "a2";
        }

        [Fact]
        public void SequenceFromAnIteratorIsWrittenAsTheArrayOfItsItemsInXml()
        {
            var request = SPHttpRequest.Read(new MemoryStream(Encoding.ASCII.GetBytes("GET /api/storage/accounts HTTP/1.1\r\nHost: x\r\nAccept: */*\r\n\r\n")));
            var response = new SPHttpResponse(new MemoryStream(), request);

            response.Serialize(Names(), request.Accept);

            Assert.StartsWith("text/xml", response.ContentType);
            Assert.Equal(new[] { "a1", "a2" }, (string[])new DataContractSerializer(typeof(string[])).ReadObject(response.OutputStream));
        }

        [Fact]
        public void BackupTypeComesFromTheLayoutsTypeFeature()
        {
            Assert.Equal(BackupType.StreamingBackup, new BackupLayoutDetail(1, new List<string> { "Q", "U" }).GetBackupType());
            Assert.Equal(BackupType.SnapshotBackup, new BackupLayoutDetail(2, new Dictionary<int, string> { { 7, "V" } }).GetBackupType());
            BackupType? none = new BackupLayoutDetail(1, new List<string> { "Q" }).GetBackupType();
            Assert.Null(none);
            Assert.True(none.IsStagedBackup());
        }
    }
}
