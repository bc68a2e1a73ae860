// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository: the reflected list of a service type's XML-RPC methods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// The XML-RPC methods of a type: every public instance method, declared or inherited, that
    /// carries an <see cref="XmlRpcMethodAttribute"/>, sorted by XML-RPC name.
    /// </summary>
    public class XmlRpcServiceInfo
    {
        private static readonly ConcurrentDictionary<Type, XmlRpcServiceInfo> _cache = new ConcurrentDictionary<Type, XmlRpcServiceInfo>();
        private readonly Dictionary<string, XmlRpcMethodInfo> _byName;

        private XmlRpcServiceInfo(Type type)
        {
            // Walk from the type itself up, so that a name declared again in a derived class wins.
            _byName = new Dictionary<string, XmlRpcMethodInfo>(StringComparer.Ordinal);
            foreach (var mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = mi.GetCustomAttribute<XmlRpcMethodAttribute>(true);
                if (attribute == null)
                    continue;
                var name = string.IsNullOrEmpty(attribute.Method) ? mi.Name : attribute.Method;
                if (_byName.TryGetValue(name, out var existing) && !existing.MethodInfo.DeclaringType.IsAssignableFrom(mi.DeclaringType))
                    continue;
                _byName[name] = new XmlRpcMethodInfo(name, attribute.Description ?? string.Empty, mi, attribute);
            }
            Methods = _byName.Values.OrderBy(m => m.XmlRpcName, StringComparer.Ordinal).ToArray();
        }

        public static XmlRpcServiceInfo CreateServiceInfo(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            return _cache.GetOrAdd(type, t => new XmlRpcServiceInfo(t));
        }

        public XmlRpcMethodInfo[] Methods { get; }

        /// <summary>The method with the given XML-RPC name (case-sensitive), or null.</summary>
        internal XmlRpcMethodInfo GetMethod(string xmlRpcName)
        {
            return xmlRpcName != null && _byName.TryGetValue(xmlRpcName, out var m) ? m : null;
        }
    }

    /// <summary>One XML-RPC method of a service type.</summary>
    public class XmlRpcMethodInfo
    {
        internal XmlRpcMethodInfo(string xmlRpcName, string doc, MethodInfo methodInfo, XmlRpcMethodAttribute attribute)
        {
            XmlRpcName = xmlRpcName;
            Doc = doc;
            MethodInfo = methodInfo;
            Attribute = attribute;
        }

        /// <summary>The XML-RPC method name.</summary>
        public string XmlRpcName { get; }

        /// <summary>The method's description.</summary>
        public string Doc { get; }

        internal MethodInfo MethodInfo { get; }

        internal XmlRpcMethodAttribute Attribute { get; }
    }
}
