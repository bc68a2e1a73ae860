using System.IO;
using System.Xml.Serialization;

namespace Garmevan.Utils
{
    /// <summary>
    /// Writes an object to an XML file with the XmlSerializer.
    /// </summary>
    public static class ObjectXMLSerializer<T> where T : class
    {
        public static void Save(T obj, string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, obj);
            }
        }
    }
}
