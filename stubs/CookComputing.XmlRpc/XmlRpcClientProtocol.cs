// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository (Common SPXmlRpcClient, StorageServerProtocol ClientXmlRpcClient, Setup activation client): the client proxy
// base that posts a methodCall to Url and reads the methodResponse.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Base of XML-RPC client proxies. A proxy method marked with <see cref="XmlRpcMethodAttribute"/>
    /// calls <see cref="Invoke"/> with its own .NET name; the attribute gives the remote method name
    /// and the method's return type the type of the result.
    /// </summary>
    public class XmlRpcClientProtocol : IDisposable
    {
        public XmlRpcClientProtocol()
        {
        }

        /// <summary>The server's URL.</summary>
        public string Url { get; set; }

        /// <summary>Headers sent with every request.</summary>
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        /// <summary>The proxy to use; null for the system default.</summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>Whether requests are written indented.</summary>
        public bool UseIndentation { get; set; } = true;

        /// <summary>Whether a request waits for "100 Continue" before sending its body.</summary>
        public bool Expect100Continue { get; set; }

        /// <summary>
        /// Calls the remote method that the proxy method <paramref name="methodName"/> stands for and
        /// returns its result converted to that method's return type. A fault response throws
        /// <see cref="XmlRpcFaultException"/>.
        /// </summary>
        public object Invoke(string methodName, params object[] parameters)
        {
            var mi = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<XmlRpcMethodAttribute>(true) != null);
            if (mi == null)
                throw new ArgumentException("The proxy has no XML-RPC method " + methodName + ".", nameof(methodName));
            var attribute = mi.GetCustomAttribute<XmlRpcMethodAttribute>(true);
            var remoteName = string.IsNullOrEmpty(attribute.Method) ? mi.Name : attribute.Method;
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException("The XML-RPC proxy has no Url.");

            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            request.ServicePoint.Expect100Continue = Expect100Continue;
            if (Proxy != null)
                request.Proxy = Proxy;
            foreach (string name in Headers.AllKeys)
            {
                // Accept-Encoding is set by AutomaticDecompression, which also decodes the reply.
                if (!string.Equals(name, "Accept-Encoding", StringComparison.OrdinalIgnoreCase))
                    request.Headers[name] = Headers[name];
            }

            using (var body = new MemoryStream())
            {
                XmlRpcSerializer.WriteRequest(body, remoteName, parameters, UseIndentation);
                request.ContentLength = body.Length;
                using (var requestStream = request.GetRequestStream())
                    body.WriteTo(requestStream);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                try
                {
                    return XmlRpcSerializer.ReadResponse(responseStream, mi.ReturnType);
                }
                catch (Exception e) when (e is XmlRpcInvalidXmlException || e is XmlRpcTypeMismatchException)
                {
                    throw new InvalidDataException("Invalid XML-RPC response from " + Url + ": " + e.Message, e);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Each call opens and closes its own request, so there is nothing to release.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
