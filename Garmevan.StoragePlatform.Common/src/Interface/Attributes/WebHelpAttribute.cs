/*
 * Attaches help text to a class, interface or method. The text comes either from the constructor
 * argument or from setting Comment by name, as the system service interface does.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method)]
    public sealed class WebHelpAttribute : Attribute
    {
        public WebHelpAttribute()
        {
        }

        public WebHelpAttribute(string comment)
        {
            Comment = comment;
        }

        public string Comment { get; set; }
    }
}
