using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Web.OData
{
    /// <summary>
    /// The properties of a <typeparamref name="T"/> that a request body sets (a partial update, as in api/backup/groups
    /// PATCH and POST): only the properties named in the JSON object count as changed, and only those are copied by
    /// <see cref="Patch"/>. Bound from the body by either JSON serializer; names are matched without regard to case.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(DeltaJsonConverterFactory))]
    [Newtonsoft.Json.JsonConverter(typeof(DeltaNewtonsoftConverter))]
    public class Delta<T> : IDelta where T : class, new()
    {
        private static readonly Dictionary<string, PropertyInfo> properties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        private readonly T instance = new T();

        private readonly List<string> changed = new List<string>();

        /// <summary>The names of the properties that the body set, in its order.</summary>
        public IEnumerable<string> GetChangedPropertyNames()
        {
            return changed;
        }

        /// <summary>
        /// The value of the property: the one the body set, else the default of a new <typeparamref name="T"/>.
        /// False when <typeparamref name="T"/> has no such property.
        /// </summary>
        public bool TryGetPropertyValue(string name, out object value)
        {
            if (properties.TryGetValue(name, out var property))
            {
                value = property.GetValue(instance);
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>Sets the property and counts it as changed; false when <typeparamref name="T"/> has no such property or the value does not fit it.</summary>
        public bool TrySetPropertyValue(string name, object value)
        {
            if (!properties.TryGetValue(name, out var property) || (value == null ? property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null : !property.PropertyType.IsInstanceOfType(value) && Nullable.GetUnderlyingType(property.PropertyType) != value.GetType()))
            {
                return false;
            }

            ((IDelta)this).Set(name, value);
            return true;
        }

        /// <summary>Copies the changed properties onto <paramref name="original"/>.</summary>
        public void Patch(T original)
        {
            foreach (var name in changed)
            {
                var property = properties[name];
                property.SetValue(original, property.GetValue(instance));
            }
        }

        Type IDelta.PropertyType(string name)
        {
            return properties.TryGetValue(name, out var property) ? property.PropertyType : null;
        }

        void IDelta.Set(string name, object value)
        {
            var property = properties[name];
            property.SetValue(instance, value);
            if (!changed.Contains(property.Name))
            {
                changed.Add(property.Name);
            }
        }
    }

    /// <summary>What the body readers of <see cref="Delta{T}"/> set.</summary>
    internal interface IDelta
    {
        /// <summary>The type of the property, or null when there is none of that name.</summary>
        Type PropertyType(string name);

        /// <summary>Sets the property and counts it as changed.</summary>
        void Set(string name, object value);
    }

    /// <summary>Reads a <see cref="Delta{T}"/> from a JSON object with System.Text.Json.</summary>
    internal sealed class DeltaJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Delta<>);
        }

        public override System.Text.Json.Serialization.JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (System.Text.Json.Serialization.JsonConverter)Activator.CreateInstance(typeof(DeltaJsonConverter<>).MakeGenericType(typeToConvert));
        }

        private sealed class DeltaJsonConverter<TDelta> : JsonConverter<TDelta> where TDelta : IDelta, new()
        {
            public override TDelta Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    throw new System.Text.Json.JsonException("A JSON object is expected");
                }

                var delta = new TDelta();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    var name = reader.GetString();
                    reader.Read();
                    var type = delta.PropertyType(name);
                    if (type == null)
                    {
                        reader.Skip();
                        continue;
                    }

                    delta.Set(name, System.Text.Json.JsonSerializer.Deserialize(ref reader, type, options));
                }

                return delta;
            }

            public override void Write(Utf8JsonWriter writer, TDelta value, JsonSerializerOptions options)
            {
                throw new NotSupportedException("A Delta is only read from a request body");
            }
        }
    }

    /// <summary>Reads a <see cref="Delta{T}"/> from a JSON object with Newtonsoft.Json.</summary>
    internal sealed class DeltaNewtonsoftConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(IDelta).IsAssignableFrom(objectType);
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
            {
                return null;
            }

            var delta = (IDelta)Activator.CreateInstance(objectType);
            foreach (var property in JObject.Load(reader).Properties())
            {
                var type = delta.PropertyType(property.Name);
                if (type != null)
                {
                    delta.Set(property.Name, property.Value.ToObject(type, serializer));
                }
            }

            return delta;
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotSupportedException("A Delta is only read from a request body");
        }
    }
}
