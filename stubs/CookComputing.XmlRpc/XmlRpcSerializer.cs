// Stand-in for the XML-RPC library (not served by any registry), written from its callers in this
// repository: writes and reads XML-RPC method calls, responses and faults (values int/i4, i8,
// boolean, string, double, dateTime.iso8601, base64, struct, array and nil).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>A value that cannot be written as, or read into, the wanted type.</summary>
    internal class XmlRpcTypeMismatchException : Exception
    {
        /// <summary>
        /// This exception is internal and derives straight from Exception in this stub, while the
        /// XML-RPC library declares it public and derives it from its own XmlRpcException base, so
        /// a catch of that base would not see it here.
        /// </summary>
        public XmlRpcTypeMismatchException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The request or response is not well-formed XML-RPC.</summary>
    internal class XmlRpcInvalidXmlException : Exception
    {
        /// <summary>
        /// As with the type-mismatch exception, this one is internal and derives from Exception
        /// here, while the XML-RPC library makes it public and derives it from its XmlRpcException
        /// base.
        /// </summary>
        public XmlRpcInvalidXmlException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// This stub's serializer is an internal static class called through static methods, while the
    /// XML-RPC library's XmlRpcSerializer is a public class that callers create and use through
    /// instance methods such as SerializeRequest and DeserializeResponse.
    /// </summary>
    internal static class XmlRpcSerializer
    {
        private const string DateTimeFormat = "yyyyMMdd'T'HH':'mm':'ss";
        private static readonly string[] DateTimeFormats =
        {
            "yyyyMMdd'T'HH':'mm':'ss", "yyyyMMdd'T'HHmmss", "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
            "yyyyMMdd'T'HH':'mm':'ss.FFFFFFF", "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF"
        };

        // ---------------------------------------------------------------- writing

        private static XmlWriter CreateWriter(Stream stream, bool indent)
        {
            return XmlWriter.Create(stream, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = indent,
                IndentChars = "  ",
                CloseOutput = false
            });
        }

        public static void WriteRequest(Stream stream, string methodName, object[] args, bool indent)
        {
            using (var w = CreateWriter(stream, indent))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodCall");
                w.WriteElementString("methodName", methodName);
                w.WriteStartElement("params");
                foreach (var arg in args ?? new object[0])
                {
                    w.WriteStartElement("param");
                    WriteValue(w, arg);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        /// <summary>A response holding one value; a void method answers nil.</summary>
        public static void WriteResponse(Stream stream, object value, bool indent)
        {
            using (var w = CreateWriter(stream, indent))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("params");
                w.WriteStartElement("param");
                WriteValue(w, value);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        public static void WriteFault(Stream stream, int faultCode, string faultString, bool indent)
        {
            using (var w = CreateWriter(stream, indent))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("fault");
                WriteValue(w, new XmlRpcStruct { { "faultCode", faultCode }, { "faultString", faultString ?? string.Empty } });
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        private static void WriteValue(XmlWriter w, object value)
        {
            w.WriteStartElement("value");
            WriteValueContent(w, value);
            w.WriteEndElement();
        }

        private static void WriteValueContent(XmlWriter w, object value)
        {
            switch (value)
            {
                case null:
                    w.WriteStartElement("nil");
                    w.WriteEndElement();
                    return;
                case string s:
                    w.WriteElementString("string", s);
                    return;
                case bool b:
                    w.WriteElementString("boolean", b ? "1" : "0");
                    return;
                case int _:
                case short _:
                case ushort _:
                case byte _:
                case sbyte _:
                    w.WriteElementString("i4", Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    return;
                case long _:
                case uint _:
                    w.WriteElementString("i8", Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    return;
                case double _:
                case float _:
                case decimal _:
                    w.WriteElementString("double", FormatDouble(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    return;
                case DateTime dt:
                    w.WriteElementString("dateTime.iso8601", dt.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                    return;
                case byte[] bytes:
                    w.WriteElementString("base64", Convert.ToBase64String(bytes));
                    return;
                case Guid g:
                    w.WriteElementString("string", g.ToString());
                    return;
                case Enum e:
                    WriteValueContent(w, Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture));
                    return;
                case IDictionary dictionary:
                    w.WriteStartElement("struct");
                    foreach (DictionaryEntry entry in dictionary)
                        WriteMember(w, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value);
                    w.WriteEndElement();
                    return;
                case IEnumerable list:
                    w.WriteStartElement("array");
                    w.WriteStartElement("data");
                    foreach (var item in list)
                        WriteValue(w, item);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    return;
            }

            var type = value.GetType();
            if (type.IsPrimitive || type == typeof(ulong) || type == typeof(char) || type.IsPointer)
                throw new XmlRpcTypeMismatchException("Type " + type.Name + " has no XML-RPC form.");

            // Any other class or struct is written as a struct of its public fields and readable
            // properties; members holding null are left out.
            w.WriteStartElement("struct");
            foreach (var member in GetMembers(type))
            {
                if (!member.CanRead)
                    continue;
                WriteMember(w, member.Name, member.GetValue(value));
            }
            w.WriteEndElement();
        }

        private static void WriteMember(XmlWriter w, string name, object value)
        {
            if (value == null)
                return;
            w.WriteStartElement("member");
            w.WriteElementString("name", name);
            WriteValue(w, value);
            w.WriteEndElement();
        }

        private static string FormatDouble(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new XmlRpcTypeMismatchException("The double " + d.ToString(CultureInfo.InvariantCulture) + " has no XML-RPC form.");
            var s = d.ToString("R", CultureInfo.InvariantCulture);
            // XML-RPC doubles have no exponent.
            if (s.IndexOfAny(new[] { 'E', 'e' }) >= 0)
                s = d.ToString("F20", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            return s;
        }

        // ---------------------------------------------------------------- reading

        private static XDocument Load(Stream stream)
        {
            try
            {
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, CloseInput = false }))
                    return XDocument.Load(reader);
            }
            catch (XmlException e)
            {
                throw new XmlRpcInvalidXmlException("The XML-RPC message is not well-formed XML: " + e.Message, e);
            }
        }

        /// <summary>Reads a methodCall: its method name and the value element of each param.</summary>
        public static string ReadRequest(Stream stream, out List<XElement> parameters)
        {
            var root = Load(stream).Root;
            if (root == null || root.Name.LocalName != "methodCall")
                throw new XmlRpcInvalidXmlException("The request has no methodCall element.");
            var methodName = root.Element("methodName")?.Value.Trim();
            if (string.IsNullOrEmpty(methodName))
                throw new XmlRpcInvalidXmlException("The request has no methodName.");
            parameters = new List<XElement>();
            var paramsElement = root.Element("params");
            if (paramsElement != null)
            {
                foreach (var param in paramsElement.Elements("param"))
                {
                    var value = param.Element("value");
                    if (value == null)
                        throw new XmlRpcInvalidXmlException("A param of the request has no value.");
                    parameters.Add(value);
                }
            }
            return methodName;
        }

        /// <summary>
        /// Reads a methodResponse into <paramref name="returnType"/>; a fault response throws
        /// <see cref="XmlRpcFaultException"/>.
        /// </summary>
        public static object ReadResponse(Stream stream, Type returnType)
        {
            var root = Load(stream).Root;
            if (root == null || root.Name.LocalName != "methodResponse")
                throw new XmlRpcInvalidXmlException("The response has no methodResponse element.");

            var fault = root.Element("fault");
            if (fault != null)
            {
                var faultValue = fault.Element("value");
                var faultStruct = faultValue == null ? null : ReadValue(faultValue) as XmlRpcStruct;
                if (faultStruct == null
                    || !faultStruct.TryGetValue("faultCode", out var code) || !(code is int || code is long)
                    || !faultStruct.TryGetValue("faultString", out var text))
                    throw new XmlRpcInvalidXmlException("The fault response is not a struct of faultCode and faultString.");
                throw new XmlRpcFaultException(Convert.ToInt32(code, CultureInfo.InvariantCulture), text as string ?? string.Empty);
            }

            var value = root.Element("params")?.Element("param")?.Element("value");
            if (returnType == null || returnType == typeof(void))
                return null;
            if (value == null)
                throw new XmlRpcInvalidXmlException("The response holds no value.");
            return ConvertTo(ReadValue(value), returnType);
        }

        /// <summary>Reads a value element into its natural .NET form.</summary>
        public static object ReadValue(XElement valueElement)
        {
            var typed = valueElement.Elements().FirstOrDefault();
            // A value with no type element is a string.
            if (typed == null)
                return valueElement.Value;

            var text = typed.Value;
            switch (typed.Name.LocalName)
            {
                case "i4":
                case "int":
                    if (!int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i))
                        throw new XmlRpcInvalidXmlException("Invalid int value: " + text);
                    return i;
                case "i8":
                    if (!long.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l))
                        throw new XmlRpcInvalidXmlException("Invalid i8 value: " + text);
                    return l;
                case "boolean":
                    switch (text.Trim())
                    {
                        case "1": return true;
                        case "0": return false;
                        default: throw new XmlRpcInvalidXmlException("Invalid boolean value: " + text);
                    }
                case "string":
                    return text;
                case "double":
                    if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        throw new XmlRpcInvalidXmlException("Invalid double value: " + text);
                    return d;
                case "dateTime.iso8601":
                    return ParseDateTime(text.Trim());
                case "base64":
                    try
                    {
                        return Convert.FromBase64String(text.Trim());
                    }
                    catch (FormatException e)
                    {
                        throw new XmlRpcInvalidXmlException("Invalid base64 value.", e);
                    }
                case "nil":
                    return null;
                case "struct":
                    var result = new XmlRpcStruct();
                    foreach (var member in typed.Elements("member"))
                    {
                        var name = member.Element("name")?.Value;
                        var value = member.Element("value");
                        if (name == null || value == null)
                            throw new XmlRpcInvalidXmlException("A struct member lacks its name or value.");
                        result[name] = ReadValue(value);
                    }
                    return result;
                case "array":
                    var data = typed.Element("data");
                    if (data == null)
                        throw new XmlRpcInvalidXmlException("An array has no data element.");
                    return data.Elements("value").Select(ReadValue).ToArray();
                default:
                    throw new XmlRpcInvalidXmlException("Unknown XML-RPC type: " + typed.Name.LocalName);
            }
        }

        private static DateTime ParseDateTime(string text)
        {
            var kind = DateTimeKind.Unspecified;
            if (text.EndsWith("Z", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1);
                kind = DateTimeKind.Utc;
            }
            if (!DateTime.TryParseExact(text, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                throw new XmlRpcInvalidXmlException("Invalid dateTime.iso8601 value: " + text);
            return DateTime.SpecifyKind(dt, kind);
        }

        /// <summary>Converts a value read by <see cref="ReadValue"/> to the wanted type.</summary>
        public static object ConvertTo(object value, Type target)
        {
            if (target == typeof(object))
                return value;

            var underlying = Nullable.GetUnderlyingType(target);
            if (value == null)
            {
                if (target.IsValueType && underlying == null)
                    throw new XmlRpcTypeMismatchException("nil cannot be read as " + target.Name + ".");
                return null;
            }
            if (underlying != null)
                target = underlying;

            if (target.IsInstanceOfType(value))
                return value;

            if (target.IsEnum && (value is int || value is long))
                return Enum.ToObject(target, value);

            if (IsNumber(value) && (IsNumberType(target)))
            {
                try
                {
                    return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    throw new XmlRpcTypeMismatchException(value + " does not fit in " + target.Name + ".");
                }
            }

            if (target == typeof(Guid) && value is string s && Guid.TryParse(s, out var g))
                return g;

            if (target.IsArray && value is object[] items)
            {
                var elementType = target.GetElementType();
                var array = Array.CreateInstance(elementType, items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ConvertTo(items[i], elementType), i);
                return array;
            }

            if (value is XmlRpcStruct xs)
            {
                var dictionaryValueType = GetStringDictionaryValueType(target);
                if (dictionaryValueType != null && typeof(IDictionary).IsAssignableFrom(target))
                {
                    var dictionary = (IDictionary)Activator.CreateInstance(target, true);
                    foreach (var kv in xs)
                        dictionary[kv.Key] = ConvertTo(kv.Value, dictionaryValueType);
                    return dictionary;
                }
                if (!target.IsPrimitive && target != typeof(string) && !target.IsArray && !target.IsAbstract && !target.IsInterface)
                    return ConvertStruct(xs, target);
            }

            throw new XmlRpcTypeMismatchException("A value of type " + value.GetType().Name + " cannot be read as " + target.Name + ".");
        }

        private static object ConvertStruct(XmlRpcStruct xs, Type target)
        {
            var ignoreMissing = target.GetCustomAttribute<XmlRpcMissingMappingAttribute>(true)?.Action == MappingAction.Ignore;
            object result;
            try
            {
                result = Activator.CreateInstance(target, true);
            }
            catch (MissingMethodException)
            {
                throw new XmlRpcTypeMismatchException("Type " + target.Name + " has no parameterless constructor.");
            }

            foreach (var member in GetMembers(target))
            {
                if (!member.CanWrite)
                    continue;
                if (!xs.TryGetValue(member.Name, out var memberValue))
                {
                    // Members that may hold null are optional, since null members are not written.
                    if (ignoreMissing || Nullable.GetUnderlyingType(member.Type) != null)
                        continue;
                    throw new XmlRpcTypeMismatchException("The struct lacks the member " + member.Name + " of " + target.Name + ".");
                }
                member.SetValue(result, ConvertTo(memberValue, member.Type));
            }
            return result;
        }

        private static Type GetStringDictionaryValueType(Type target)
        {
            foreach (var i in target.GetInterfaces().Concat(new[] { target }))
            {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>) && i.GetGenericArguments()[0] == typeof(string))
                    return i.GetGenericArguments()[1];
            }
            return null;
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is double;
        }

        private static bool IsNumberType(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(double) || t == typeof(short) || t == typeof(byte)
                || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong) || t == typeof(float) || t == typeof(decimal);
        }

        // ---------------------------------------------------------------- members of a mapped type

        private sealed class Member
        {
            private readonly FieldInfo _field;
            private readonly PropertyInfo _property;

            public Member(FieldInfo field)
            {
                _field = field;
            }

            public Member(PropertyInfo property)
            {
                _property = property;
            }

            public string Name => _field?.Name ?? _property.Name;

            public Type Type => _field?.FieldType ?? _property.PropertyType;

            public bool CanRead => _field != null || _property.GetGetMethod() != null;

            public bool CanWrite => _field != null ? !_field.IsInitOnly && !_field.IsLiteral : _property.GetSetMethod() != null;

            public object GetValue(object target) => _field != null ? _field.GetValue(target) : _property.GetValue(target);

            public void SetValue(object target, object value)
            {
                if (_field != null)
                    _field.SetValue(target, value);
                else
                    _property.SetValue(target, value);
            }
        }

        private static IEnumerable<Member> GetMembers(Type type)
        {
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return new Member(f);
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length == 0)
                    yield return new Member(p);
            }
        }
    }
}
