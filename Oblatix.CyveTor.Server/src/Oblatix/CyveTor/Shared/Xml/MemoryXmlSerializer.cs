using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.Xml;

/// <summary>
/// Serialises to an XML text in memory, UTF-8 in its declaration.
/// </summary>
public class MemoryXmlSerializer<T>
{
    private static readonly XmlSerializer Serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
               {
                   OmitXmlDeclaration = omitXmlDeclaration,
                   Indent = indent,
                   Encoding = new UTF8Encoding(false)
               }))
        {
            var namespaces = new XmlSerializerNamespaces();
            if (omitNamespaces)
                namespaces.Add("", "");
            Serializer.Serialize(writer, value, namespaces);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
