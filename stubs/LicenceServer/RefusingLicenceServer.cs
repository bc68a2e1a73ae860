// Stand-in for the outside licence (activation) server, which is not rebuilt. The setup's activation
// check (006 SharedCode/PageActivation.xaml.cs, InstallationWizard/Global.cs: CheckActivation) and the
// account server's licence calls (check-in, CRL download, recovery location) post XML-RPC calls to it.
// This stand-in listens on this machine only and answers every call with an XML-RPC fault: it never
// activates, checks in or recovers anything.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace LicenceServer
{
    /// <summary>
    /// Start opens the listener and serves on a background thread, one request at a time. The body
    /// is parsed only to log its methodName, and a body that is not XML logs as no call. Every
    /// request gets the same fault with HTTP status 200. Dispose stops the listener, which ends
    /// that loop.
    /// </summary>
    public sealed class RefusingLicenceServer : IDisposable
    {
        /// <summary>The fault code of a refusal (the setup shows it as an activation key problem).</summary>
        public const int RefusalFaultCode = 1;

        public const string RefusalText = "The licence server refuses this request.";

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        /// <param name="prefix">Where to listen, on this machine, for example "http://127.0.0.1:18080/".</param>
        public RefusingLicenceServer(string prefix)
        {
            var uri = new Uri(prefix);
            if (!uri.IsLoopback)
                throw new ArgumentException("The licence server stand-in listens on this machine only.", nameof(prefix));
            _listener.Prefixes.Add(prefix);
            Prefix = prefix;
        }

        public string Prefix { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "Licence server stand-in" };
            _thread.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Licence server stand-in: " + e.Message);
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string methodName = null;
            try
            {
                using (var reader = XmlReader.Create(context.Request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    methodName = XDocument.Load(reader).Root?.Element("methodName")?.Value;
            }
            catch (XmlException)
            {
            }
            Console.WriteLine("Licence server stand-in: refused {0} from {1}", methodName ?? "(no XML-RPC call)", context.Request.RemoteEndPoint);

            var body = Encoding.UTF8.GetBytes(FaultResponse(RefusalFaultCode, RefusalText));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>An XML-RPC fault response.</summary>
        private static string FaultResponse(int code, string text)
        {
            XElement Member(string name, XElement value) => new XElement("member", new XElement("name", name), new XElement("value", value));
            var document = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("methodResponse",
                    new XElement("fault",
                        new XElement("value",
                            new XElement("struct",
                                Member("faultCode", new XElement("int", code)),
                                Member("faultString", new XElement("string", text)))))));
            using (var writer = new Utf8StringWriter())
            {
                document.Save(writer, SaveOptions.DisableFormatting);
                return writer.ToString();
            }
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => new UTF8Encoding(false);
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }
    }
}
