using System;
using System.Collections;

namespace Renvinex.Utilities.Validation
{
    /// <summary>
    /// Argument checks: <c>value.Require(nameof(value)).NotNull()</c>.
    /// </summary>
    public static class RequirementExtensions
    {
        public static Requirement<T> Require<T>(this T value, string name)
        {
            return new Requirement<T>(value, name);
        }
    }

    /// <summary>
    /// A value to check, with the name of the argument that is reported when a check fails.
    /// </summary>
    public readonly struct Requirement<T>
    {
        public Requirement(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public T Value { get; }

        public string Name { get; }

        /// <exception cref="ArgumentNullException">The value is null.</exception>
        public Requirement<T> NotNull()
        {
            if (Value == null)
            {
                throw new ArgumentNullException(Name);
            }
            return this;
        }

        /// <exception cref="ArgumentNullException">The value is null.</exception>
        /// <exception cref="ArgumentException">The value is an empty string or collection.</exception>
        public Requirement<T> NotNullOrEmpty()
        {
            NotNull();
            if ((Value is string text && text.Length == 0) || (Value is ICollection collection && collection.Count == 0))
            {
                throw new ArgumentException("Value must not be empty", Name);
            }
            return this;
        }
    }
}
