/*
 * Integration tests that run ServerCommunicator over HTTP against ServiceStandIn hosted in the
 * same process. ServiceFixture starts the app once per test class on a loopback port chosen at
 * bind time and records each request's path and query. It points the client at the bound address
 * through an environment variable. xUnit creates the fixture before any test class instance, so
 * the variable is set before the ServerCommunicator field is built. Each test then stores files,
 * users, crashes or tracking events through the client and reads them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using Xunit;
using StorageType = Common.ServerCommunicator.StorageType;

namespace Tests
{
	/// <summary>
	/// The service stand-in on a free loopback port, with the client's address setting pointed at it.
	/// </summary>
	public class ServiceFixture : IDisposable
	{
		private readonly WebApplication app;

		/// <summary>
		/// The URL of every request the stand-in was sent.
		/// </summary>
		public readonly ConcurrentQueue<string> Urls = new ConcurrentQueue<string>();

		public ServiceFixture()
		{
			// Port 0 lets the system pick a free port, so the real address is read from the server
			// features after start.
			app = ServiceStandIn.Create(new[] { "--urls", "http://127.0.0.1:0" });
			// Added before StartAsync so every request is recorded before being passed on.
			app.Use((context, next) =>
			{
				Urls.Enqueue(context.Request.Path + context.Request.QueryString);
				return next();
			});
			app.StartAsync().GetAwaiter().GetResult();
			// The first bound address plus /api/ becomes the client's base address.
			string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
			// This is process-wide and stays set after the fixture is disposed.
			Environment.SetEnvironmentVariable(ServerCommunicator.ServerAddressVariable, address + "/api/");
		}

		public void Dispose()
		{
			// Blocks on the stop because Dispose cannot await.
			app.StopAsync().GetAwaiter().GetResult();
		}
	}

	public class ServerCommunicatorTests : IClassFixture<ServiceFixture>
	{
		/// <summary>
		/// xUnit builds a new class instance per test, so each test gets a fresh communicator and
		/// its OnException subscriptions stay with that test.
		/// </summary>
		private readonly ServerCommunicator server = new ServerCommunicator();
		private readonly ServiceFixture service;

		public ServerCommunicatorTests(ServiceFixture service)
		{
			this.service = service;
		}

		static string TempFile(string name, byte[] bytes)
		{
			// A new temporary directory per file, so the server sees exactly the given name and
			// parallel tests cannot overwrite each other's files.
			string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		[Fact]
		public async Task StorageRoundTrip()
		{
			byte[] icon = { 1, 2, 3, 4 };
			await server.PutFileAsync(TempFile("8454.png", icon), StorageType.Icon);
			Assert.Contains("8454.png", await server.GetStorageListAsync(StorageType.Icon));
			Assert.Equal(icon, await server.GetFileAsync("8454.png", StorageType.Icon));
			// The hash is looked up by the product number the icon file was named after and must
			// equal the MD5 of the uploaded bytes.
			Assert.Equal(icon.MD5(), await server.GetHashAsync(8454, StorageType.Icon));
			await server.DeleteFileAsync("8454.png", StorageType.Icon);
			Assert.DoesNotContain("8454.png", await server.GetStorageListAsync(StorageType.Icon));

			// The query string goes with the upload; two productID entries attach the preset to
			// both products, and the listings below find it once under each, as a chat and as a
			// game preset.
			await server.PutFileAsync(TempFile("bass.preset", new byte[] { 5 }), StorageType.Preset, "?productID=8454&productID=6520&displayName=Bass");
			var preset = Assert.Single(await server.GetPresetListAsync(6520, DBEnums.PresetType.ChatPresets));
			Assert.Equal("Bass", preset.DisplayName);
			Assert.Equal("bass.preset", preset.StoragePath);
			Assert.Single(await server.GetPresetListAsync(8454, DBEnums.PresetType.GamePresets));

			await server.PutFileAsync(TempFile("deep.mem", new byte[] { 6 }), StorageType.VoicePrompt, "?productID=8454&displayName=Deep");
			Assert.Equal("Deep", Assert.Single(await server.GetVoicePromptListAsync(8454)).DisplayName);
			// The product's only voice prompt is reported as its default.
			Assert.Equal("deep.mem", await server.GetDefaultVoicePromptAsync(8454));
		}

		[Fact]
		public async Task DevicesAndFirmwareVersions()
		{
			DeviceIdentity i60 = (await server.GetDeviceListAsync()).Single(d => d.ProductID == (int)ProductID.i60);
			Assert.Equal(DeviceCapability.Standard | DeviceCapability.IsCnxDevice, i60.DeviceCapabilities);

			Common.Models.Version firmware = await server.GetFirmwareListAsync(i60.ProductID);
			// The three version parts are compared at once, so a mismatch shows all of them.
			Assert.Equal(new[] { 3, 0, 2 }, new[] { firmware.MajorVersion, firmware.MinorVersion, firmware.ReleaseVersion });
			Assert.Equal(new[] { (int)ProductID.i60_Transmitter }, await server.GetRequiredFirmwareUpdateDevicesAsync(i60.ProductID));
		}

		[Fact]
		public async Task InstallersAndTheNewVersionCheck()
		{
			await server.PutInstallerAsync(TempFile("App_win_1.2.3.msi", new byte[] { 1 }));
			await server.PutInstallerAsync(TempFile("App_win_1.10.0.msi", new byte[] { 2 }));
			// The listing order is not asserted, hence the sort.
			Assert.Equal(new[] { "App_win_1.10.0.msi", "App_win_1.2.3.msi" }, (await server.GetInstallerListAsync()).OrderBy(n => n));
			// 1.10.0 must win over 1.2.3, so versions compare by number; as strings 1.2.3 would
			// sort last.
			Assert.Equal(new byte[] { 2 }, await server.GetLatestWindowsInstallerAsync());

			// Only a version strictly below the latest installer counts as out of date, so 1.10.0
			// itself gives false.
			Assert.True(await server.CheckForNewAppVersionAsync(new System.Version(0, 11, 0)));
			Assert.True(await server.CheckForNewAppVersionAsync(new System.Version(1, 9, 9)));
			Assert.False(await server.CheckForNewAppVersionAsync(new System.Version(1, 10, 0)));

			// Deleting drops the latest installer, so 1.2.3 becomes latest and 1.2.2 falls behind
			// it.
			await server.DeleteWindowsInstallerAsync();
			Assert.Equal(new byte[] { 1 }, await server.GetLatestWindowsInstallerAsync());
			Assert.True(await server.CheckForNewAppVersionAsync(new System.Version(1, 2, 2)));
		}

		[Fact]
		public async Task UsersAndLogins()
		{
			// The password contains a space and an ampersand, and a second put for the same user
			// returns false.
			Assert.True(await server.PutUserDetailsAsync("a@example.com", "pass word&1"));
			Assert.False(await server.PutUserDetailsAsync("a@example.com", "other"));
			Assert.True(await server.GetUserExistsAsync("a@example.com"));
			Assert.False(await server.GetUserExistsAsync("b@example.com"));
			Assert.True(await server.GetIsLoginValid("a@example.com", "pass word&1"));
			Assert.False(await server.GetIsLoginValid("a@example.com", "other"));
			// Neither password may appear in any recorded path or query string.
			Assert.DoesNotContain(service.Urls, url => url.Contains("word") || url.Contains("other"));
		}

		[Fact]
		public async Task CrashesArePostedAndListed()
		{
			// Braces in the exception message check that the details are not run through a format
			// call.
			await server.PostExceptionDetailsAsync(new InvalidOperationException("broken {here}"), new System.Version(1, 2, 3), "extra info");

			Crash crash = Assert.Single(await server.GetCrashListAsync());
			Assert.Equal("Windows", crash.Platform);
			Assert.Contains("1.2.3", crash.Details);
			Assert.Contains("broken {here}", crash.Details);
			Assert.Contains("extra info", crash.Details);
		}

		[Fact]
		public async Task TrackingReportListsTheEventsOfItsTypeAndPlatform()
		{
			// the dates are sent the same way whatever the culture
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			// The start and end bracket the post by a minute each way.
			DateTime start = DateTime.Now.AddMinutes(-1);
			await server.PostTrackingDataAsync(DBEnums.TrackingEventID.Headset, new Dictionary<DBEnums.TrackingDataID, string>
			{
				{ DBEnums.TrackingDataID.UserIdentifier, "0011AABBCCDD" },
				{ DBEnums.TrackingDataID.UserPlatform, "Windows" },
				{ DBEnums.TrackingDataID.HeadsetProductID, "8454" },
				{ DBEnums.TrackingDataID.HeadsetFirmwareVersion, "3.0.2" }
			});
			DateTime end = DateTime.Now.AddMinutes(1);

			ReportEntry entry = Assert.Single(await server.GetTrackingReportAsync(ServerCommunicator.ReportType.WindowsHeadsets, start, end));
			// Data holds only the serialized user identifier and product ID, not the platform or
			// firmware fields.
			Assert.Equal(XmlUtils.Serialize(new HeadsetReportData { UserIdentifier = "0011AABBCCDD", ProductID = 8454 }), entry.Data);
			// Same window, other platform: nothing is listed.
			Assert.Empty(await server.GetTrackingReportAsync(ServerCommunicator.ReportType.OSXHeadsets, start, end));
			// A window starting after the post excludes the event.
			Assert.Empty(await server.GetTrackingReportAsync(ServerCommunicator.ReportType.WindowsHeadsets, end, end.AddMinutes(1)));
		}

		[Fact]
		public async Task FailuresRaiseOnExceptionAndThrow()
		{
			var reported = new List<Exception>();
			// Collects every exception the communicator reports, in order.
			server.OnException += (sender, args) => reported.Add(args.Exception);

			// A file the service lacks surfaces as HttpRequestException.
			var missing = await Assert.ThrowsAsync<HttpRequestException>(() => server.GetFileAsync("missing.vtbhex", StorageType.Firmware));
			// A TrackingDataID value outside the enum fails with a plain Exception.
			var unknownData = await Assert.ThrowsAsync<Exception>(() => server.PostTrackingDataAsync(DBEnums.TrackingEventID.User, new Dictionary<DBEnums.TrackingDataID, string> { { (DBEnums.TrackingDataID)99, "x" } }));

			// The handler saw the very exception objects that were thrown, in the same order.
			Assert.Equal(new[] { missing, unknownData }, reported);
		}
	}
}
