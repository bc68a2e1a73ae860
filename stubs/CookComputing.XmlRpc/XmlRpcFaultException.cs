// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository: an XML-RPC fault, thrown by a client call whose response is a fault, and turned into a
// fault response when a server method throws it.
using System;

namespace CookComputing.XmlRpc
{
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; }

        public string FaultString { get; }
    }
}
