using System;

namespace Renvinex.Utilities.Settings.Attributes
{
    /// <summary>
    /// Selects that this class property be serialized regardless of whether it has different default value or not.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class AlwaysSerializeAttribute : Attribute
    {
        /// <summary>
        /// Indicate that the property should always be serialized.
        /// </summary>
        public AlwaysSerializeAttribute()
        {
        }
    }
}
