/*
 * Base attribute holding an HTTP method, a URI template and a comment. It is not sealed, so WebGet
 * and WebPut derive from it and preset Method.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method)]
    public class WebInvokeAttribute : Attribute
    {
        public string Comment { get; set; }

        public string UriTemplate { get; set; }

        public string Method { get; set; }
    }
}
