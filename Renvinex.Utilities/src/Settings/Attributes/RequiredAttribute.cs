using System;

namespace Renvinex.Utilities.Settings.Attributes
{
    /// <summary>
    /// Indicates that a value must be present for deserialization of a settings/configuration object to be valid; otherwise a configuration error should be displayed.
    /// </summary>
    /// <remarks>This attribute is complementary to <see cref="System.ComponentModel.DataAnnotations.RequiredAttribute"/>.</remarks>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class RequiredAttribute : Attribute
    {
        /// <summary>
        /// Specifies whether the value must be not-null (only applies to value types).
        /// </summary>
        public bool NotNull { get; set; }

        /// <summary>
        /// Specifies whether the value must be not-null or not-empty (value type intances calling <see cref="Object.ToString()"/> must be not return empty).
        /// </summary>
        public bool NotEmpty { get; set; }
    }
}
