/*
 * Tests AppData's saved XML and icon hashes, and SystemInfo's adapter choice, against a temporary
 * data folder that the constructor sets up. AppData reads its paths from that folder, so whatever
 * one AppData saves, the next one created loads in Initialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Common;
using ElneTor;
using ElneTor.Models;
using Xunit;

namespace Tests
{
	public class AppTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets a fresh temporary folder
		/// before any AppData path is read.
		/// </summary>
		public AppTests()
		{
			// the app data folder is under LocalApplicationData, which is XDG_DATA_HOME here
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
		}

		[Fact]
		public void AppDataHashesIconsNamedByProductIDAndKeepsSavedHashes()
		{
			Directory.CreateDirectory(AppData.IconDirectory);
			byte[] icon = { 9, 8, 7 };
			File.WriteAllBytes(Path.Combine(AppData.IconDirectory, "8454.png"), icon);
			// A file whose name is not a number sits beside the product icon, and Initialize must
			// get past it.
			File.WriteAllBytes(Path.Combine(AppData.IconDirectory, "notes.png"), icon);
			var saved = new AppData();
			// 6520 has no icon file, yet its saved hash must survive the reload.
			saved.SetIconHash(6520, "saved hash");
			// The saved hash for 8454 must be replaced by the MD5 of the file's bytes, as the
			// asserts below check.
			saved.SetIconHash(8454, "stale hash");
			saved.SaveXmlFile();

			var appData = new AppData();
			appData.Initialize();

			string hash;
			Assert.True(appData.TryGetIconHash(8454, out hash));
			Assert.Equal(icon.MD5(), hash);
			Assert.True(appData.TryGetIconHash(6520, out hash));
			Assert.Equal("saved hash", hash);
			Assert.Equal(Path.Combine(AppData.IconDirectory, "8454.png"), appData.GetIconPath(8454));
		}

		[Fact]
		public void AppDataThatFailsToLoadIsDeleted()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(AppData.FilePath));
			// Content that is not XML makes the load fail.
			File.WriteAllText(AppData.FilePath, "not xml");

			var appData = new AppData();
			appData.Initialize();

			Assert.False(File.Exists(AppData.FilePath));
			string hash;
			Assert.False(appData.TryGetIconHash(8454, out hash));
		}

		[Fact]
		public void UniqueIdentifierIsTheAddressOfTheFastestAdapter()
		{
			string identifier = SystemInfo.GetUniqueIdentifier();

			// PhysicalAddress prints as hex with no separators, so at least 12 characters means a
			// full 6-byte address; adapters with empty addresses drop out.
			var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.GetPhysicalAddress().ToString().Length >= 12).ToList();
			if (!adapters.Any())
			{
				Assert.Equal(string.Empty, identifier);
				return;
			}
			NetworkInterface chosen = adapters.First(n => n.GetPhysicalAddress().ToString() == identifier);
			// If several adapters tie at the top speed, any one of them passes.
			Assert.DoesNotContain(adapters, n => n.Speed > chosen.Speed);
		}
	}
}
