// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository: the untyped XML-RPC struct.
using System;
using System.Collections.Generic;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// An XML-RPC struct whose members are not known in advance: member names map to values
    /// (int, long, bool, string, double, DateTime, byte[], XmlRpcStruct, object[] or null).
    /// </summary>
    public class XmlRpcStruct : Dictionary<string, object>
    {
        public XmlRpcStruct()
            : base(StringComparer.Ordinal)
        {
        }
    }
}
