/*
 * Persists per-product icon hashes as XML in the user's local application data folder. Initialize
 * loads the saved file first and then hashes every icon file whose name is a number. Because
 * hashes from icon files on disk are applied last, they replace any saved hashes for the same
 * product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Common;

namespace ElneTor.Models
{
	[DataContract]
	public class AppData
	{
		public static string FilePath { get { return  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriMex", "Ear Force Audio Hub", "AppData.xml"); } }
		public static string IconDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriMex", "Ear Force Audio Hub", "Icons");}}
		public static string LogPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriMex", "Ear Force Audio Hub", "Log.txt"); } }

		[DataMember]
		private Dictionary<int, string> iconHashes;

		public AppData()
		{
			iconHashes = new Dictionary<int, string>();
		}

		public void Initialize()
		{
			LoadXmlFile();
			LoadIconHashes();
		}

		void LoadXmlFile()
		{
			if (File.Exists(FilePath))
			{
				AppData data = null;
				try
				{
					data = LoadSaver<AppData>.LoadFrom(FilePath);
				}
				catch(Exception ex)
				{
					// An unreadable file is deleted and the current hashes are kept, so the next
					// save writes a fresh file.
					Logger.Error("Exception when trying to load AppData, so deleting it: {0}", ex);
					File.Delete(FilePath);
					return;
				}
				this.iconHashes = data.iconHashes;
			}
		}

		public void SaveXmlFile()
		{
			LoadSaver<AppData>.SaveTo(this, FilePath);
		}

		void LoadIconHashes()
		{
			Directory.CreateDirectory(IconDirectory);
			foreach (string iconPath in Directory.GetFiles(IconDirectory))
			{
				string FileName = Path.GetFileNameWithoutExtension(iconPath);
				int ProductID = -1;
				// Only names that parse as integers count. For example, 42.png maps to product 42,
				// and other files are skipped.
				if (Int32.TryParse(FileName, out ProductID))
				{
					this.iconHashes[ProductID] = File.ReadAllBytes(iconPath).MD5();
				}
			}
		}

		public bool TryGetIconHash(int productID, out string value)
		{
			return iconHashes.TryGetValue(productID, out value);
		}

		public void SetIconHash(int productID, string value)
		{
			iconHashes[productID] = value;
		}

		public string GetIconPath(int productID)
		{
			// Builds the file name that LoadIconHashes reads back. For example, product 42 gives
			// 42.png in the icon directory.
			return Path.Combine(IconDirectory, String.Format("{0}.png", productID));
		}
	}
}
