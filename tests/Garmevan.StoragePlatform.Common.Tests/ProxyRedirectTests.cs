/*
 * Stands up a bare TCP listener that plays a scripted HTTP server, then drives a BaseProxy request
 * through a 302 to check that the redirect is sent again with the same method. Answer accepts one
 * connection per scripted response, records each request line and closes the connection after
 * replying. Because of that, the redirected request must arrive on a new connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// A proxy call to another server that asks for redirects to be followed (as the account server's
    /// proxy clears keys) sends the same request again to the location it is sent to.
    /// </summary>
    public class ProxyRedirectTests : CommonTestContext
    {
        /// <summary>Answers each connection on the loopback listener with the next of the given responses.</summary>
        private static Task<List<string>> Answer(TcpListener listener, params string[] responses)
        {
            return Task.Run(() =>
            {
                var requestLines = new List<string>();
                foreach (string response in responses)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        requestLines.Add(reader.ReadLine());
                        // Skips the remaining header lines up to the blank line that ends them, or
                        // up to the end of the stream; no body is read.
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }

                        byte[] bytes = Encoding.ASCII.GetBytes(response);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                return requestLines;
            });
        }

        [Fact]
        public void RedirectUnderTheBaseUrlIsFollowedWithTheSameMethod()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var served = Answer(listener,
                    "HTTP/1.1 302 Found\r\nLocation: /sys/server/keys/all\r\nContent-Length: 5\r\n\r\nmoved",
                    "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 6\r\n\r\n\"done\"");

                // With the base path "/sys/server/", the relative "keys" becomes
                // "/sys/server/keys", which the first recorded request line checks.
                using (var proxy = new BaseProxy("/sys/server/", "127.0.0.1", port, "session-1", false))
                using (var request = proxy.InitiateRequest("DELETE", "keys"))
                {
                    var response = request.GetResponse(allowRedirects: true);

                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    // The body is a JSON string, so it deserializes to done without the quotes.
                    Assert.Equal("done", response.Deserialize<string>());
                }

                // Waits up to ten seconds for the scripted server to serve both responses before
                // reading what it recorded.
                Assert.True(served.Wait(10000));
                Assert.Equal(new[] { "DELETE /sys/server/keys HTTP/1.1", "DELETE /sys/server/keys/all HTTP/1.1" }, served.Result);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
