// Part of the bus-library stand-ins (stubs/): XML encode and decode shared by both MessageUtility classes.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Aspen.ixreRio.ESBCommon
{
    internal static class XmlCodec
    {
        private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers = new ConcurrentDictionary<Type, XmlSerializer>();

        private static XmlSerializer For(Type type)
        {
            return serializers.GetOrAdd(type, t => new XmlSerializer(t));
        }

        internal static string Encode(object message, XmlSerializerNamespaces namespaces)
        {
            using (var writer = new StringWriter())
            {
                For(message.GetType()).Serialize(writer, message, namespaces);
                return writer.ToString();
            }
        }

        /// <summary>Reads Metadata/MessageType first, then deserializes as the class that type names.</summary>
        internal static T Decode<T>(string xml, string ns, Func<string, Type> typeOf)
        {
            string messageType = XDocument.Parse(xml).Descendants(XName.Get("MessageType", ns)).First().Value;
            using (var reader = new StringReader(xml))
            {
                return (T)For(typeOf(messageType)).Deserialize(reader);
            }
        }
    }
}
