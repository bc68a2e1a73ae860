using System.Collections.Generic;
using System.Xml;
using Renvinex.Utilities.Settings;

namespace Renvinex.Utilities.Collections
{
    /// <summary>Reading collections from XML.</summary>
    public static class IO
    {
        /// <summary>Adds the attributes of the reader's current element to the dictionary (name, value).</summary>
        public static void ReadAttributes(XmlReader reader, IDictionary<string, string> attributes)
        {
            reader.ReadAttributes(attributes);
        }
    }
}
