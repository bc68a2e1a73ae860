/*
 * Sends raw XML-RPC methodCall documents to the server's XML-RPC service and reads each response
 * back as text. The service is built with the shared server status and with null managers. The
 * tests check that service.Test echoes its argument and that system.listMethods names the service
 * methods, both without a fault element.
 */
using System;
using System.IO;
using System.Text;
using Garmevan.StoragePlatform.Common.Interface;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The XML-RPC service of the servers (<see cref="SPXmlRpcService"/>).
    /// </summary>
    public class XmlRpcServiceTests : CommonTestContext
    {
        private static string Call(string methodCall)
        {
            // Each lazy yields null, so this helper suits only calls that never resolve the
            // server, task or password manager.
            var service = new SPXmlRpcService(ServerStatus.Instance,
                new Lazy<ISPServerManager>(() => null),
                new Lazy<ISPTaskManager>(() => null),
                new Lazy<ISPPasswordHelper>(() => null));
            // Invoke takes the request as a stream and returns the response as a stream; both are
            // disposed when the text has been read.
            using (var response = service.Invoke(new MemoryStream(Encoding.UTF8.GetBytes(methodCall))))
            using (var reader = new StreamReader(response))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void TestEchoesItsValue()
        {
            string response = Call("<?xml version=\"1.0\"?><methodCall><methodName>service.Test</methodName>"
                                   + "<params><param><value><string>ping-42</string></value></param></params></methodCall>");

            Assert.Contains("ping-42", response);
            // XML-RPC reports errors as a fault element, so its absence marks the call as
            // successful.
            Assert.DoesNotContain("<fault>", response);
        }

        [Fact]
        public void ListMethodsNamesTheServiceMethods()
        {
            string response = Call("<?xml version=\"1.0\"?><methodCall><methodName>system.listMethods</methodName><params/></methodCall>");

            Assert.DoesNotContain("<fault>", response);
            Assert.Contains("service.Test", response);
            Assert.Contains("service.Status", response);
        }
    }
}
