using System;
using System.IO;
using System.Xml.Serialization;

namespace Framework
{
	/// <summary>
	/// Reads and writes one settings object as an XML file ([XmlIgnore] members are left out).
	/// </summary>
	public class Settings<T>
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

		/// <summary>
		/// Returns default(T) when the file does not exist or is not a settings file of this type.
		/// </summary>
		public T Load(string path)
		{
			if (!File.Exists(path))
				return default(T);
			using (var stream = File.OpenRead(path))
			{
				try
				{
					return (T)Serializer.Deserialize(stream);
				}
				catch (InvalidOperationException)
				{
					return default(T);
				}
			}
		}

		public void Save(T value, string path)
		{
			// Written to a temporary file first, so a failed write leaves the old file intact.
			var tempPath = path + ".tmp";
			using (var stream = File.Create(tempPath))
			{
				Serializer.Serialize(stream, value);
			}
			if (File.Exists(path))
				File.Delete(path);
			File.Move(tempPath, path);
		}
	}
}
