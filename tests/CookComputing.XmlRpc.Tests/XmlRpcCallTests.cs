/*
 * Starts an HttpListener on a free loopback port and serves it from a background thread that
 * passes each request body to SPXmlRpcService.Invoke and copies the returned stream back as the
 * response. The tests then call through a client proxy and check three things: a typed status
 * struct, an untyped struct holding an array, an int and a date, and faults for an unknown method
 * and a wrong parameter type. The serving thread records each request's Authorization header so a
 * test can check the Basic credentials the client sent. xUnit makes a new instance for each test,
 * so each test gets its own listener and port, and Dispose closes them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Xunit;

namespace CookComputing.XmlRpc.Tests
{
    /// <summary>
    /// XML-RPC calls from the project's SPXmlRpcClient to its SPXmlRpcService over HTTP on loopback. The
    /// service is hosted as SPCommsManager.HandleXmlRpcRequest hosts it: the POST body goes to
    /// Invoke and its result is the text/xml response.
    /// </summary>
    public sealed class XmlRpcCallTests : IDisposable
    {
        /// <summary>A client proxy in the form of the project's ClientXmlRpcClient.</summary>
        private sealed class ServiceClient : SPXmlRpcClient
        {
            public ServiceClient(string url, string username, string password)
                : base(url, username, password)
            {
            }

            [XmlRpcMethod("service.Status")]
            public ServiceStatus Status() => (ServiceStatus)Invoke("Status");

            [XmlRpcMethod("service.GetDebug")]
            public XmlRpcStruct GetDebug(int fromLine) => (XmlRpcStruct)Invoke("GetDebug", fromLine);

            /// <summary>
            /// Maps to the same XML-RPC method name as GetDebug but sends a string, so the service
            /// receives a fromLine of the wrong type.
            /// </summary>
            [XmlRpcMethod("service.GetDebug")]
            public XmlRpcStruct GetDebugWithText(string fromLine) => (XmlRpcStruct)Invoke("GetDebugWithText", fromLine);

            /// <summary>
            /// The service is expected to have no method of this name, so the call must come back
            /// as a fault.
            /// </summary>
            [XmlRpcMethod("service.NoSuchMethod")]
            public string NoSuchMethod() => (string)Invoke("NoSuchMethod");
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly SPXmlRpcService _service;
        private readonly string _url;
        /// <summary>
        /// Written by the serving thread for each request and read by a test after its call
        /// returns.
        /// </summary>
        private string _lastAuthorization;

        public XmlRpcCallTests()
        {
            // ServerStatus.Instance is shared by the process; the status test expects this name
            // back.
            ServerStatus.Instance.ServerName = "xmlrpc-test-server";
            // The Lazy values throw when read, so a call that reached one of these dependencies
            // would fail with a message naming its type.
            Lazy<T> Unused<T>() => new Lazy<T>(() => throw new InvalidOperationException(typeof(T).Name + " is not used by these calls"));
            _service = new SPXmlRpcService(ServerStatus.Instance, Unused<ISPServerManager>(), Unused<ISPTaskManager>(), Unused<ISPPasswordHelper>());

            // Binding to port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            // The prefix is the root, so the listener also receives requests for the /RPC2 path.
            _url = "http://127.0.0.1:" + port + "/RPC2";
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (_listener.IsListening)
                {
                    // GetContext blocks until a request arrives; after Dispose closes the listener
                    // it throws, and the catch blocks below end the thread quietly.
                    var context = _listener.GetContext();
                    _lastAuthorization = context.Request.Headers["Authorization"];
                    using (var response = _service.Invoke(context.Request.InputStream))
                    {
                        context.Response.ContentType = "text/xml; charset=utf-8";
                        response.CopyTo(context.Response.OutputStream);
                    }
                    // Closing the response sends it, which completes the request the client is
                    // waiting on.
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public void StatusCallReturnsTheServiceStatusStruct()
        {
            var client = new ServiceClient(_url, "admin", "secret");

            var status = client.Status();

            Assert.Equal("xmlrpc-test-server", status.ServerName);
            Assert.Equal(Globals.Version.ToString(), status.Version);
            Assert.False(string.IsNullOrEmpty(status.UpTime));
            // Basic credentials are the Base64 of "user:password" in UTF-8, here of
            // "admin:secret".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")), _lastAuthorization);
        }

        [Fact]
        public void GetDebugReturnsAnUntypedStructWithArrayAndDate()
        {
            var client = new ServiceClient(_url, "admin", "secret");

            var result = client.GetDebug(-1);

            // An untyped struct yields an XML-RPC array as object[], an int as int and a dateTime
            // as DateTime.
            Assert.IsType<object[]>(result["messages"]);
            Assert.IsType<int>(result["count"]);
            // The expected value drops the sub-second ticks, so a start at 12:00:00.750 is
            // compared as 12:00:00.
            var startDate = Assert.IsType<DateTime>(result["startDate"]);
            // dateTime.iso8601 carries whole seconds.
            Assert.Equal(Globals.StartDate.AddTicks(-(Globals.StartDate.Ticks % TimeSpan.TicksPerSecond)), startDate);
        }

        [Fact]
        public void UnknownMethodAndWrongParameterTypeComeBackAsFaults()
        {
            var client = new ServiceClient(_url, "admin", "secret");

            var unknown = Assert.Throws<XmlRpcFaultException>(() => client.NoSuchMethod());
            // The fault for an unknown method names the method it could not find.
            Assert.Contains("service.NoSuchMethod", unknown.FaultString);

            var wrongType = Assert.Throws<XmlRpcFaultException>(() => client.GetDebugWithText("ten"));
            // A wrong parameter type gives a different fault code from an unknown method, and its
            // message names the parameter.
            Assert.NotEqual(unknown.FaultCode, wrongType.FaultCode);
            Assert.Contains("fromLine", wrongType.FaultString);
        }
    }
}
