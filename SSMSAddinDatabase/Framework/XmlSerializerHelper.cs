/*
 * Turns an XML string into a T, building a new XmlSerializer on each call.
 */
using System.IO;
using System.Xml.Serialization;

namespace Framework
{
	public static class XmlSerializerHelper
	{
		public static T LoadObjectFromXmlString<T>(string xml)
		{
			using (var reader = new StringReader(xml))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}
	}
}
