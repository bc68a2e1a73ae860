/*
 * XML-RPC client that sends HTTP Basic credentials with every call, rebuilding the Authorization
 * header whenever the username or password changes. Construction also asks for deflate encoding,
 * turns off indentation and disables Expect: 100-continue.
 */
using System.Net;
using System.Text;
using CookComputing.XmlRpc;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
    public class SPXmlRpcClient : XmlRpcClientProtocol
    {
        private string password;
        private string username;

        public SPXmlRpcClient()
            : this(null, null)
        {
        }

        public SPXmlRpcClient(string username, string password)
        {
            this.username = username;
            this.password = password;
            EncodeUserPass();
            Headers.Add("Accept-Encoding", "deflate");
            UseIndentation = false;
            Expect100Continue = false;
        }

        public SPXmlRpcClient(string url, string username, string password)
            : this(username, password)
        {
            if (url != null)
            {
                if (url.IndexOf("://") > 0)
                    Url = url;
                else
                    Url = "https://" + url;
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                username = value;
                EncodeUserPass();
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                EncodeUserPass();
            }
        }

        private void EncodeUserPass()
        {
            // Null parts concatenate as empty strings, so the header is written even by the
            // parameterless constructor.
            string userPass = username + ":" + password;
            string authHeader = Conversion.ToBase64(Conversion.ToUtf8(userPass), System.Base64FormattingOptions.None);
            // Removing the old value first keeps exactly one Authorization value after each
            // change.
            if (this.Headers[Authorization] != null)
                this.Headers.Remove(Authorization);
            this.Headers.Add(Authorization, "Basic " + authHeader);
        }

        private const string Authorization = "Authorization";
    }
}
