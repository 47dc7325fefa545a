using System.IO;
using System.Runtime.Serialization;

namespace Common
{
	/// <summary>
	/// Keeps a [DataContract] type in an XML file.
	/// </summary>
	public static class LoadSaver<T>
	{
		public static T LoadFrom(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
			}
		}

		/// <summary>
		/// Creates the file's folder when it is missing and replaces an existing file.
		/// </summary>
		public static void SaveTo(T value, string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (FileStream stream = File.Create(path))
			{
				new DataContractSerializer(typeof(T)).WriteObject(stream, value);
			}
		}
	}

	public static class ByteArrayExtensions
	{
		/// <summary>
		/// The MD5 hash as lower-case hex text.
		/// </summary>
		public static string MD5(this byte[] bytes)
		{
			return System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes)).ToLowerInvariant();
		}
	}
}
