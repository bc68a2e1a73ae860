using System;

namespace Renvinex.Utilities.Settings.Attributes
{
    /// <summary>
    /// Selects that this class property is private and should not be edited or stored.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class PrivateAttribute : Attribute
    {
        /// <summary>
        /// Indicate that the parameter is private and should not be edited or stored.
        /// </summary>
        public PrivateAttribute()
        {
        }
    }
}
