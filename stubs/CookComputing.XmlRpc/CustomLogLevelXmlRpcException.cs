// Stand-in for the XML-RPC library (not served by any registry), written from its caller in this
// repository (AccountServerProtocol ConsoleUpgradeRequiredException): an exception that the XML-RPC server logs at its
// own level rather than as an error before returning it to the caller as a fault.
using System;
using NLog;

namespace CookComputing.XmlRpcV3
{
    public class CustomLogLevelXmlRpcException : Exception
    {
        public CustomLogLevelXmlRpcException(string message, LogLevel logLevel)
            : base(message)
        {
            LogLevel = logLevel;
        }

        /// <summary>The level at which the server logs this exception.</summary>
        public LogLevel LogLevel { get; }
    }
}
