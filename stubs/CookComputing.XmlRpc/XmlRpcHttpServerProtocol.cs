// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository (Common SPXmlRpcService and its subclasses in AccountServerProtocol and StorageServerProtocol, handed out by the comms
// manager's CreateXmlRpcService): the server base that reads a methodCall, dispatches methodName to
// the method marked with that XmlRpcMethod name and writes the methodResponse or fault.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using CookComputing.XmlRpcV3;
using NLog;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Called with the XML-RPC method name and the converted arguments before a method runs; a
    /// handler that returns false refuses the call.
    /// </summary>
    public delegate bool XmlRpcBeforeMethodInvokeHandler(string method, object[] args);

    /// <summary>Fault codes of this server (after the common XML-RPC fault code conventions).</summary>
    internal static class XmlRpcFaultCodes
    {
        public const int ParseError = -32700;
        public const int MethodNotFound = -32601;
        public const int InvalidParameters = -32602;
        public const int ApplicationError = -32500;
        public const int AccessDenied = -32400;
    }

    public abstract class XmlRpcHttpServerProtocol
    {
        private static readonly Logger _logger = LogManager.GetLogger("CookComputing.XmlRpc.Server");

        /// <summary>Raised before each call; see <see cref="XmlRpcBeforeMethodInvokeHandler"/>.</summary>
        public event XmlRpcBeforeMethodInvokeHandler BeforeMethodInvoke;

        /// <summary>
        /// The introspection method every XML-RPC server answers: the names of the methods it dispatches to.
        /// </summary>
        [XmlRpcMethod("system.listMethods")]
        public string[] SystemListMethods()
        {
            return Array.ConvertAll(XmlRpcServiceInfo.CreateServiceInfo(GetType()).Methods, m => m.XmlRpcName);
        }

        /// <summary>
        /// Handles one XML-RPC request: reads the methodCall from <paramref name="requestStream"/> and
        /// returns the methodResponse (a result or a fault), positioned at its start.
        /// </summary>
        public Stream Invoke(Stream requestStream)
        {
            var indent = GetType().GetCustomAttribute<XmlRpcServiceAttribute>(true)?.UseIndentation ?? true;
            var response = new MemoryStream();
            try
            {
                var result = Dispatch(requestStream);
                XmlRpcSerializer.WriteResponse(response, result, indent);
            }
            catch (XmlRpcFaultException fault)
            {
                response = new MemoryStream();
                XmlRpcSerializer.WriteFault(response, fault.FaultCode, fault.FaultString, indent);
            }
            catch (Exception e)
            {
                // A hook that failed, or a result that could not be written as XML-RPC.
                _logger.Error(e, "XML-RPC call failed: {0}", e.Message);
                response = new MemoryStream();
                XmlRpcSerializer.WriteFault(response, XmlRpcFaultCodes.ApplicationError, e.Message, indent);
            }
            response.Position = 0;
            return response;
        }

        private object Dispatch(Stream requestStream)
        {
            string methodName;
            List<XElement> parameters;
            try
            {
                methodName = XmlRpcSerializer.ReadRequest(requestStream, out parameters);
            }
            catch (XmlRpcInvalidXmlException e)
            {
                throw new XmlRpcFaultException(XmlRpcFaultCodes.ParseError, e.Message);
            }

            var method = XmlRpcServiceInfo.CreateServiceInfo(GetType()).GetMethod(methodName);
            if (method == null)
                throw new XmlRpcFaultException(XmlRpcFaultCodes.MethodNotFound, "The method " + methodName + " is not supported.");

            var parameterInfos = method.MethodInfo.GetParameters();
            if (parameterInfos.Length != parameters.Count)
                throw new XmlRpcFaultException(XmlRpcFaultCodes.InvalidParameters,
                    "The method " + methodName + " takes " + parameterInfos.Length + " parameters, not " + parameters.Count + ".");

            var args = new object[parameters.Count];
            for (int i = 0; i < args.Length; i++)
            {
                try
                {
                    args[i] = XmlRpcSerializer.ConvertTo(XmlRpcSerializer.ReadValue(parameters[i]), parameterInfos[i].ParameterType);
                }
                catch (Exception e) when (e is XmlRpcTypeMismatchException || e is XmlRpcInvalidXmlException)
                {
                    throw new XmlRpcFaultException(XmlRpcFaultCodes.InvalidParameters,
                        "Parameter " + (i + 1) + " (" + parameterInfos[i].Name + ") of " + methodName + ": " + e.Message);
                }
            }

            var handlers = BeforeMethodInvoke;
            if (handlers != null)
            {
                foreach (XmlRpcBeforeMethodInvokeHandler handler in handlers.GetInvocationList())
                {
                    if (!handler(methodName, args))
                        throw new XmlRpcFaultException(XmlRpcFaultCodes.AccessDenied, "Access to the method " + methodName + " is denied.");
                }
            }

            try
            {
                return method.MethodInfo.Invoke(this, args);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw ToFault(method, tie.InnerException);
            }
        }

        private static XmlRpcFaultException ToFault(XmlRpcMethodInfo method, Exception e)
        {
            if (e is XmlRpcFaultException fault)
                return fault;

            var level = LogLevel.Error;
            if (e is CustomLogLevelXmlRpcException custom)
                level = custom.LogLevel ?? LogLevel.Error;
            else if (!string.IsNullOrEmpty(method.Attribute.DbExceptionLogLevel) && IsDbException(e))
                level = LogLevel.FromString(method.Attribute.DbExceptionLogLevel);
            _logger.Log(level, e, "XML-RPC method {0} failed: {1}", method.XmlRpcName, e.Message);

            return new XmlRpcFaultException(XmlRpcFaultCodes.ApplicationError, e.Message);
        }

        private static bool IsDbException(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is DbException)
                    return true;
            }
            return false;
        }
    }
}
