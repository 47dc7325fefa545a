/*
 * Calls the service client's operations one after another and prints each result. A file is
 * uploaded to firmware storage, listed, and downloaded again to check that the bytes match. Next
 * come the installer calls, the user account calls, a crash report, and a tracking event read back
 * through a report. No exception is caught, so a failing call ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Models;

namespace ServiceClient
{
	/// <summary>
	/// Runs Common's service client against the service that ELNETOR_SERVER_ADDRESS points at:
	/// ServiceClient file-to-upload App_win_1.2.3.msi
	/// </summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("usage: ServiceClient file-to-upload installer.msi");
				return 2;
			}

			var server = new ServerCommunicator();
			Console.WriteLine("Service: {0}", server.AbsoluteUri);

			await server.PutFileAsync(args[0], ServerCommunicator.StorageType.Firmware);
			Console.WriteLine("Firmware files: {0}", string.Join(", ", await server.GetStorageListAsync(ServerCommunicator.StorageType.Firmware)));
			// The file is fetched by its bare name, so the first argument may be a path.
			byte[] downloaded = await server.GetFileAsync(Path.GetFileName(args[0]), ServerCommunicator.StorageType.Firmware);
			Console.WriteLine("Downloaded {0} bytes, same as uploaded: {1}", downloaded.Length, downloaded.SequenceEqual(File.ReadAllBytes(args[0])));

			await server.PutInstallerAsync(args[1]);
			Console.WriteLine("Installers: {0}", string.Join(", ", await server.GetInstallerListAsync()));
			Console.WriteLine("Latest installer: {0} bytes", (await server.GetLatestWindowsInstallerAsync()).Length);
			// Asks whether a version newer than 1.0.0 is offered, using the installers uploaded so
			// far.
			Console.WriteLine("New version for 1.0.0: {0}", await server.CheckForNewAppVersionAsync(new System.Version(1, 0, 0)));

			Console.WriteLine("User created: {0}", await server.PutUserDetailsAsync("user@example.com", "secret"));
			Console.WriteLine("User exists: {0}", await server.GetUserExistsAsync("user@example.com"));
			// The login check uses the same address and password as the account created just
			// above.
			Console.WriteLine("Login valid: {0}", await server.GetIsLoginValid("user@example.com", "secret"));

			await server.PostExceptionDetailsAsync(new InvalidOperationException("example crash"), new System.Version(1, 0, 0));
			foreach (Crash crash in await server.GetCrashListAsync())
			{
				Console.WriteLine("Crash {0} on {1}", crash.Date, crash.Platform);
			}

			// The report window runs from one minute before the post to one minute after the
			// query, so the event just posted falls inside it.
			DateTime start = DateTime.Now.AddMinutes(-1);
			// A User event with platform "Windows", so it is read back through the WindowsUsers
			// report below.
			await server.PostTrackingDataAsync(DBEnums.TrackingEventID.User, new Dictionary<DBEnums.TrackingDataID, string>
			{
				{ DBEnums.TrackingDataID.UserIdentifier, "001122334455" },
				{ DBEnums.TrackingDataID.UserPlatform, "Windows" }
			});
			foreach (ReportEntry entry in await server.GetTrackingReportAsync(ServerCommunicator.ReportType.WindowsUsers, start, DateTime.Now.AddMinutes(1)))
			{
				Console.WriteLine("Report entry {0}: {1}", entry.Date, entry.Data);
			}

			// The exit code is 0 whatever the printed checks show.
			return 0;
		}
	}
}
