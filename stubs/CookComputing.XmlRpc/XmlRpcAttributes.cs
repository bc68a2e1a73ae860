// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository: the attributes that mark XML-RPC services, methods and structs.
using System;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// Marks a public method as callable over XML-RPC under the given method name. On a server the
    /// dispatcher calls it; on a client proxy it names the remote method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute()
        {
        }

        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        /// <summary>The XML-RPC method name, for example "service.Status".</summary>
        public string Method { get; set; }

        /// <summary>Help text, listed by the service's method list.</summary>
        public string Description { get; set; }

        /// <summary>
        /// NLog level name ("debug", "info", ...) at which a database exception thrown by the method is
        /// logged by the server; other exceptions are logged as errors.
        /// </summary>
        public string DbExceptionLogLevel { get; set; }
    }

    /// <summary>
    /// Options of an XML-RPC service class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class XmlRpcServiceAttribute : Attribute
    {
        /// <summary>Whether responses are written indented. Without the attribute they are.</summary>
        public bool UseIndentation { get; set; } = true;
    }

    /// <summary>
    /// What happens when an incoming XML-RPC struct lacks a member of the .NET type it is read into.
    /// </summary>
    public enum MappingAction
    {
        /// <summary>A missing member fails the conversion.</summary>
        Error,
        /// <summary>A missing member is left at its default value.</summary>
        Ignore
    }

    /// <summary>
    /// Sets the <see cref="MappingAction"/> for a class or struct read from an XML-RPC struct.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; }
    }
}
