using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Renvinex.Utilities.Strings
{
    /// <summary>Writing values to text and files.</summary>
    public static class Serialization
    {
        /// <summary>Writes a text to a file (UTF-8), replacing it.</summary>
        public static void SaveToFile(string text, string path)
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>Writes lines to a file (UTF-8), replacing it.</summary>
        public static void SaveToFile(IEnumerable<string> lines, string path)
        {
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }

        /// <summary>The object as XML (the framework's XML serializer); null stays null.</summary>
        public static string ToXml(object value)
        {
            if (value == null)
            {
                return null;
            }
            var serializer = new XmlSerializer(value.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
