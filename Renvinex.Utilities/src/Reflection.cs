using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Renvinex.Utilities
{
    /// <summary>Copying public properties between objects, and setting them from text.</summary>
    public static class Reflection
    {
        /// <summary>
        /// Sets the target's public writable properties named by the keys (case ignored) to the
        /// values, converted from invariant text; keys that name no property are skipped.
        /// </summary>
        public static void SetPublicProperties(this object target, IDictionary<string, string> values)
        {
            foreach (PropertyInfo property in WritableProperties(target.GetType()))
            {
                string key = values.Keys.FirstOrDefault(name => string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                {
                    continue;
                }
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                string text = values[key];
                object value = string.IsNullOrEmpty(text) && type != typeof(string) ? null : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                property.SetValue(target, value);
            }
        }

        /// <summary>
        /// Sets the target's public writable properties to those of the same name in the source
        /// that hold a value (not null, not the type's default), so the source overrides only what it
        /// gives.
        /// </summary>
        public static void SetPublicProperties(this object target, object source)
        {
            if (source == null)
            {
                return;
            }
            if (source is IDictionary<string, string> values)
            {
                SetPublicProperties(target, values);
                return;
            }
            foreach (PropertyInfo property in WritableProperties(target.GetType()))
            {
                PropertyInfo sourceProperty = source.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sourceProperty == null || !sourceProperty.CanRead || !property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    continue;
                }
                object value = sourceProperty.GetValue(source);
                object empty = sourceProperty.PropertyType.IsValueType ? Activator.CreateInstance(sourceProperty.PropertyType) : null;
                if (value != null && !value.Equals(empty))
                {
                    property.SetValue(target, value);
                }
            }
        }

        /// <summary>Copies every public readable property of the source to the target's writable property of the same name and type.</summary>
        public static void CopyPublicProperties(object target, object source)
        {
            foreach (PropertyInfo property in WritableProperties(target.GetType()))
            {
                PropertyInfo sourceProperty = source.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sourceProperty != null && sourceProperty.CanRead && property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    property.SetValue(target, sourceProperty.GetValue(source));
                }
            }
        }

        private static IEnumerable<PropertyInfo> WritableProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0);
        }
    }
}
