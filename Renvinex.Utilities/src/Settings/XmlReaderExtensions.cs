using System.Collections.Generic;
using System.Xml;

namespace Renvinex.Utilities.Settings
{
    public static class XmlReaderExtensions
    {
        /// <summary>Reads past the current element with all it contains.</summary>
        public static void SkipElementTree(this XmlReader reader)
        {
            reader.Skip();
        }

        /// <summary>Adds the attributes of the current element to the dictionary; the reader stays on the element.</summary>
        public static void ReadAttributes(this XmlReader reader, IDictionary<string, string> attributes)
        {
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    attributes[reader.Name] = reader.Value;
                }
                while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
        }
    }
}
