/*
 * Keeps recent log messages in memory and, when an exception is reported, logs it, briefly tries
 * to send it with those messages and the app version to a server, then shows one error box and
 * exits. Without network it returns after logging, with no box and no exit.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ElneTor
{
	public static class ExceptionHandler
	{
		/// <summary>
		/// Set before the first box is shown, so a later report that reaches this point neither
		/// shows a second box nor exits.
		/// </summary>
		static bool ShowingMessageBox = false;

		private static MemoryLogHandler MemoryLogHandlerInstance;

		private class MemoryLogHandler : Common.LogHandlers.ILogHandler
		{
			const int MaxNumLogMessages = 100;
			public List<String> LogMessages { get; private set; }

			public MemoryLogHandler()
			{
				this.LogMessages = new List<String>();
			}

			public void LogMessage(String s)
			{
				lock (this.LogMessages)
				{
					// This keeps at most 100 entries: once the list is full, the oldest message is
					// dropped before each add.
					if(this.LogMessages.Count == MaxNumLogMessages)
					{
						this.LogMessages.RemoveAt(0);
					}
					this.LogMessages.Add(s);
				}
			}
		}

		static ExceptionHandler()
		{
			MemoryLogHandlerInstance = new MemoryLogHandler();
			Logger.AddLogHandler(MemoryLogHandlerInstance);
		}

		public static void ReportException(Exception ex)
		{
			if(ex == null) { return; }

			bool MissingDotNetFramework = false;

			Logger.Error("Unhandled exception!");
			
			if(ex is FileLoadException)
			{
				FileLoadException fileLoadException = ex as FileLoadException;
				if (fileLoadException.FileName != null && fileLoadException.FileName.StartsWith("System.Core"))
				{
					MissingDotNetFramework = true;
				}
			}
			
			Logger.Error("{0}", ex);
			if (!NetworkInformation.IsNetworkAvailable())
			{
				Logger.Info("Since network is not available, not reporting error.");
				return;
			}

			try
			{
				try
				{
					Version AppVersion = Assembly.GetExecutingAssembly().GetName().Version;
					// Joins the buffered messages with no separator. On an empty buffer Aggregate
					// throws, and the catch below logs that.
					string LogMessages = MemoryLogHandlerInstance.LogMessages.Aggregate((String result, string next) => { return result + next; });
					ServerCommunicator comm = new ServerCommunicator();
					// Waits at most a third of a second for the upload, so a slow server delays
					// the error box only briefly.
					comm.PostExceptionDetailsAsync(ex, AppVersion, LogMessages).Wait(TimeSpan.FromSeconds(0.33));
				}
				catch (Exception ex2)
				{
					Logger.Error("Exception while trying to submit previous exception to the cloud: {0}", ex2);
				}
			}
			finally
			{
				if(!ShowingMessageBox)
				{
					ShowingMessageBox = true;
					if (MissingDotNetFramework)
					{
						MessageBox.Show("This application requires a .NET framework update to proceed. Press OK to download.", "Error");
						Process.Start("http://support.microsoft.com/kb/2468871");
					}
					else
					{
						MessageBox.Show("An unexpected error occurred.", "Error");
					}
					Environment.Exit(-1);
				}
			}
		}
	}
}
