/*
 * Serializable record of one server's reply: which server answered, its status code and
 * description, and the body, which is kept as raw text and parsed only when read.
 */
using Garmevan.StoragePlatform.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [Serializable]
    public struct ServerResponse
    {
        public string Guid;
        public string Address;
        public int? StoragePoolId;
        public PresetServerType ServerType;
        public int StatusCode;
        public string StatusDescription;

        /// <summary>
        /// Raw body text and the only stored form of the body; it is read and written through
        /// ResponseAsString.
        /// </summary>
        private string response;

        /// <summary>
        /// Parses again on every read: text starting with '{' becomes a JObject, text starting with
        /// '[' a JArray, and quoted text loses every surrounding quote ("ok" gives ok); any parse
        /// exception or other text returns the raw string.
        /// </summary>
        public Object Response
        {
            get
            {
                if (response == null)
                    return null;

                try
                {
                    if (response.StartsWith("{"))
                        return JsonConvert.DeserializeObject<JObject>((string.IsNullOrEmpty(response)) ? "{}" : response);
                    else if (response.StartsWith("["))
                        return JsonConvert.DeserializeObject<JArray>((string.IsNullOrEmpty(response)) ? "{}" : response);
                    else if (response.StartsWith("\"") && response.EndsWith("\""))
                        return response.Trim('"');
                }
                catch (Exception ex) { }

                    return response;
            }
        }

        [XmlElement]
        public string ResponseAsString
        {
            get { return response; }
            set { response = value; }
        }

        /// <summary>
        /// Prints the parsed Response rather than the raw text, so a JSON body appears as indented
        /// JSON; Guid, StoragePoolId and ServerType are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}\r\n{2}: {3}\r\n{4}: {5}\r\n{6}:\r\n{7}",
                "Address", this.Address,
                "StatusCode", this.StatusCode,
                "StatusDescription", this.StatusDescription,
                "response", Response);
        }
    }
}
