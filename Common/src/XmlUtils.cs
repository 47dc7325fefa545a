/*
 * Serializes an object to an unindented XML string with no declaration or namespace attributes; a
 * null value yields null.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
	public class XmlUtils
	{
		public static string Serialize<T>(T value)
		{
			if (value == null)
			{
				return null;
			}

			XmlSerializer serializer = new XmlSerializer(typeof(T));
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UnicodeEncoding(false, false);
			settings.Indent = false;
			settings.OmitXmlDeclaration = true;

			using (StringWriter textWriter = new StringWriter())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
				{
					XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
					// Mapping an empty prefix to an empty namespace stops the serializer from
					// adding the xsi and xsd declarations.
					ns.Add(string.Empty, string.Empty);
					serializer.Serialize(xmlWriter, value, ns);
				}
				// This is read after the inner using ends, so the XmlWriter has flushed all output
				// into the StringWriter.
				return textWriter.ToString();
			}
		}
	}
}
