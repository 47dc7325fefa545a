// Stand-in for the web service that Common's ServerCommunicator talks to, which can't be had here.
// It keeps what it is sent in memory and answers every route the client calls from that; the
// device table comes from devices.json beside it. Every body it returns is JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using StorageType = Common.ServerCommunicator.StorageType;
using TrackingEventID = Common.Models.DBEnums.TrackingEventID;

namespace Stubs
{
	public static class ServiceStandIn
	{
		private class TrackingEvent
		{
			public TrackingEventID EventID;
			public DateTime Date;
			public Dictionary<string, string> Details;
		}

		public static WebApplication Create(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			var app = builder.Build();

			var storage = Enum.GetValues<StorageType>().ToDictionary(type => type, type => new Dictionary<string, byte[]>());
			var presets = new List<Preset>();
			var voicePrompts = new List<VoicePrompt>();
			var installers = new Dictionary<string, byte[]>();
			var users = new Dictionary<string, string>();
			var crashes = new List<Crash>();
			var events = new List<TrackingEvent>();
			var devices = JsonSerializer.Deserialize<List<DeviceCreationData>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")));
			var locker = new object();

			var api = app.MapGroup("/api");

			api.MapPut("/Storage", async (HttpRequest request) =>
			{
				var form = await request.ReadFormAsync();
				IFormFile file = form.Files["file"];
				// the upload is named "{StorageType}__{file}"
				string[] parts = file.FileName.Split("__", 2);
				StorageType storageType = Enum.Parse<StorageType>(parts[0]);
				byte[] bytes = await ReadAll(file);
				string displayName = request.Query["displayName"];
				lock (locker)
				{
					storage[storageType][parts[1]] = bytes;
					foreach (int productID in request.Query["productID"].Select(int.Parse))
					{
						if (storageType == StorageType.Preset)
						{
							presets.Add(new Preset { DeviceID = productID, DisplayName = displayName, StoragePath = parts[1] });
						}
						else if (storageType == StorageType.VoicePrompt)
						{
							voicePrompts.Add(new VoicePrompt { DeviceID = productID, DisplayName = displayName, StoragePath = parts[1] });
						}
					}
				}
				return Results.Ok();
			});

			api.MapGet("/Storage", (HttpRequest request) =>
			{
				StorageType storageType = Enum.Parse<StorageType>(request.Query["storageType"]);
				string file = request.Query["file"];
				lock (locker)
				{
					if (file == null)
					{
						return Results.Json(storage[storageType].Keys.ToList());
					}
					byte[] bytes;
					return storage[storageType].TryGetValue(file, out bytes) ? Results.Json(bytes) : Results.NotFound();
				}
			});

			api.MapDelete("/Storage", (HttpRequest request) =>
			{
				StorageType storageType = Enum.Parse<StorageType>(request.Query["storageType"]);
				string file = request.Query["file"];
				lock (locker)
				{
					presets.RemoveAll(p => storageType == StorageType.Preset && p.StoragePath == file);
					voicePrompts.RemoveAll(v => storageType == StorageType.VoicePrompt && v.StoragePath == file);
					return storage[storageType].Remove(file) ? Results.Ok() : Results.NotFound();
				}
			});

			// the upload carries no preset type, so both types list the product's presets
			api.MapGet("/Presets", (int id) =>
			{
				lock (locker)
				{
					return Results.Json(presets.Where(p => p.DeviceID == id).ToList());
				}
			});

			api.MapGet("/VoicePrompts", (HttpRequest request, int id) =>
			{
				lock (locker)
				{
					var forProduct = voicePrompts.Where(v => v.DeviceID == id).ToList();
					if (request.Query["option"] != "default")
					{
						return Results.Json(forProduct);
					}
					return forProduct.Any() ? Results.Json(forProduct.First().StoragePath) : Results.NotFound();
				}
			});

			// a product's files are named by its product ID, such as "8454.png"
			api.MapGet("/Hash", (HttpRequest request, int productID) =>
			{
				StorageType storageType = Enum.Parse<StorageType>(request.Query["storageType"]);
				lock (locker)
				{
					var file = storage[storageType].FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Key) == productID.ToString());
					return file.Value == null ? Results.NotFound() : Results.Json(file.Value.MD5());
				}
			});

			api.MapPut("/AppInstaller", async (HttpRequest request) =>
			{
				var form = await request.ReadFormAsync();
				IFormFile file = form.Files["file"];
				byte[] bytes = await ReadAll(file);
				lock (locker)
				{
					installers[file.FileName] = bytes;
				}
				return Results.Ok();
			});

			api.MapGet("/AppInstaller", (HttpRequest request) =>
			{
				lock (locker)
				{
					if (request.Query["getList"] == "true")
					{
						return Results.Json(installers.Keys.ToList());
					}
					string newest = NewestInstaller(installers.Keys);
					return newest == null ? Results.NotFound() : Results.Json(installers[newest]);
				}
			});

			api.MapDelete("/AppInstaller", () =>
			{
				lock (locker)
				{
					string newest = NewestInstaller(installers.Keys);
					return newest != null && installers.Remove(newest) ? Results.Ok() : Results.NotFound();
				}
			});

			api.MapGet("/AppVersion", () =>
			{
				lock (locker)
				{
					string newest = NewestInstaller(installers.Keys);
					System.Version version = newest == null ? new System.Version(0, 0) : InstallerVersion(newest);
					return Results.Json(new Common.Models.Version { MajorVersion = version.Major, MinorVersion = version.Minor, ReleaseVersion = Math.Max(version.Build, 0) });
				}
			});

			api.MapGet("/Devices", (HttpRequest request) =>
			{
				if (request.Query["option"] != "FirmwareUpdateSiblings")
				{
					return Results.Json(devices.Select(d => d.Identity).ToList());
				}
				// a device is updated with its transmitter, and a transmitter with its device
				string name = ((ProductID)int.Parse(request.Query["productID"])).ToString();
				string sibling = name.EndsWith("_Transmitter") ? name.Substring(0, name.Length - "_Transmitter".Length) : name + "_Transmitter";
				ProductID siblingID;
				return Results.Json(Enum.TryParse(sibling, out siblingID) ? new List<int> { (int)siblingID } : new List<int>());
			});

			api.MapGet("/FirmwareVersion", (int id) =>
			{
				var device = devices.FirstOrDefault(d => d.Identity.ProductID == id);
				return device == null ? Results.NotFound() : Results.Json(device.Firmware);
			});

			// the password comes in the form body
			api.MapPut("/UserDetails", async (HttpRequest request, string emailAddress) =>
			{
				string password = (await request.ReadFormAsync())["password"];
				lock (locker)
				{
					return Results.Json(users.TryAdd(emailAddress, password));
				}
			});

			// a login check carries "emailAddress:password" in a Basic Authorization header
			api.MapGet("/UserDetails", (HttpRequest request, string emailAddress) =>
			{
				string password = null;
				AuthenticationHeaderValue authorization;
				if (AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out authorization))
				{
					password = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter)).Split(':', 2)[1];
				}
				lock (locker)
				{
					string kept;
					bool exists = users.TryGetValue(emailAddress, out kept);
					return Results.Json(password == null ? exists : exists && kept == password);
				}
			});

			api.MapPost("/Crashes", (Crash crash) =>
			{
				lock (locker)
				{
					crashes.Add(crash);
				}
				return Results.Ok();
			});

			api.MapGet("/Crashes", () =>
			{
				lock (locker)
				{
					return Results.Json(crashes.ToList());
				}
			});

			api.MapPost("/Tracking", (int eventID, Dictionary<string, string> details) =>
			{
				lock (locker)
				{
					events.Add(new TrackingEvent { EventID = (TrackingEventID)eventID, Date = DateTime.Now, Details = details });
				}
				return Results.Ok();
			});

			api.MapGet("/Tracking", (HttpRequest request) =>
			{
				var reportType = Enum.Parse<ServerCommunicator.ReportType>(request.Query["reportType"]);
				DateTime startDate = DateTime.Parse(request.Query["startDate"], CultureInfo.InvariantCulture);
				DateTime endDate = DateTime.Parse(request.Query["endDate"], CultureInfo.InvariantCulture);

				// the users' and headsets' reports are per platform, such as "WindowsUsers"
				string name = reportType.ToString();
				string platform = null;
				TrackingEventID eventID;
				if (name.EndsWith("Users"))
				{
					eventID = TrackingEventID.User;
					platform = name.Substring(0, name.Length - "Users".Length);
				}
				else if (name.EndsWith("Headsets"))
				{
					eventID = TrackingEventID.Headset;
					platform = name.Substring(0, name.Length - "Headsets".Length);
				}
				else
				{
					eventID = reportType == ServerCommunicator.ReportType.PresetTransfers ? TrackingEventID.PresetTransfer : TrackingEventID.FirmwareUpdate;
				}

				lock (locker)
				{
					return Results.Json(events
						.Where(e => e.EventID == eventID && e.Date >= startDate && e.Date <= endDate)
						.Where(e => platform == null || Detail(e, "platform") == platform)
						.Select(e => new ReportEntry { Date = e.Date, Data = ReportData(e) })
						.ToList());
				}
			});

			return app;
		}

		private static string ReportData(TrackingEvent e)
		{
			int productID;
			int.TryParse(Detail(e, "headsetmodel"), out productID);
			switch (e.EventID)
			{
				case TrackingEventID.User:
					return XmlUtils.Serialize(new UserReportData { UserIdentifier = Detail(e, "deviceguid") });
				case TrackingEventID.Headset:
					return XmlUtils.Serialize(new HeadsetReportData { UserIdentifier = Detail(e, "deviceguid"), ProductID = productID });
				case TrackingEventID.PresetTransfer:
					return XmlUtils.Serialize(new PresetTransferReportData { ProductID = productID, PresetName = Detail(e, "presetname") });
				default:
					return XmlUtils.Serialize(new FirmwareUpdateReportData { ProductID = productID, VersionString = Detail(e, "headsetfirmwareversion") });
			}
		}

		private static string Detail(TrackingEvent e, string key)
		{
			string value;
			return e.Details.TryGetValue(key, out value) ? value : null;
		}

		/// <summary>
		/// The version in an installer's name, as in App_win_1.2.3.msi; 0.0 for a name without one.
		/// </summary>
		private static System.Version InstallerVersion(string name)
		{
			var match = Regex.Match(name, @"^(.+)_.+_(.+)\.msi$");
			System.Version version;
			return match.Success && System.Version.TryParse(match.Groups[2].Value, out version) ? version : new System.Version(0, 0);
		}

		private static string NewestInstaller(IEnumerable<string> names)
		{
			return names.OrderByDescending(InstallerVersion).FirstOrDefault();
		}

		private static async Task<byte[]> ReadAll(IFormFile file)
		{
			using (var memory = new MemoryStream())
			{
				await file.CopyToAsync(memory);
				return memory.ToArray();
			}
		}
	}
}
