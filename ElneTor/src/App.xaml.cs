/*
 * Wires start-up together. OnStartup registers crash handling and logging before the window
 * appears, then hands off to Start, which runs asynchronously on the UI thread. The one server
 * communicator is shared by the update check, the device controller and the admin screen, and its
 * request failures all reach the log. A failure anywhere in the start-up path leaves the error
 * screen showing, and the device tabs are never built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Common;
using ElneTor.Models;
using ElneTor.ViewModels;

namespace ElneTor
{
	/// <summary>
	/// Starts the app: app data, logging and crash reporting first, then the start-up update check,
	/// then the device, log and admin screens.
	/// </summary>
	public partial class App : Application
	{
		private readonly ServerCommunicator serverCommunicator = new ServerCommunicator();
		private AppData appData;
		private LogViewModel logViewModel;
		private MainWindow mainWindow;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// ExceptionHandler's static constructor registers the memory log that a crash report carries.
			RuntimeHelpers.RunClassConstructor(typeof(ExceptionHandler).TypeHandle);

			DispatcherUnhandledException += (sender, args) =>
			{
				// Marking the exception handled keeps the app running after an exception on the UI
				// thread, once it has been reported.
				args.Handled = true;
				ExceptionHandler.ReportException(args.Exception);
			};
			// Exceptions from other threads reach only this handler; an exception object that is
			// not an Exception is passed on as null.
			AppDomain.CurrentDomain.UnhandledException += (sender, args) => ExceptionHandler.ReportException(args.ExceptionObject as Exception);

			// Initialize makes the app data folder that the log file is written into.
			this.appData = new AppData();
			this.appData.Initialize();

			this.logViewModel = new LogViewModel(Dispatcher);
			Logger.AddLogHandler(this.logViewModel.FileLogHandler);
			// BeginInvoke queues the append on the UI thread without waiting, so log calls from
			// pool threads are not blocked by the screen.
			Logger.AddLogHandler(message => Dispatcher.BeginInvoke((Action)(() => this.logViewModel.LogText += message)));
			this.serverCommunicator.OnException += (sender, args) => Logger.Error("Service request failed: {0}", args.Exception.ToString());

			this.mainWindow = new MainWindow();
			this.mainWindow.Show();
			Start();
		}

		/// <summary>
		/// This method is async void, so an exception thrown outside the try, for example in
		/// DeviceController's constructor, goes to the dispatcher's unhandled-exception handler.
		/// </summary>
		private async void Start()
		{
			System.Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
			var deviceController = new DeviceController(Dispatcher, this.serverCommunicator, this.appData);

			this.mainWindow.Screen.Content = new LoadingViewModel(Dispatcher) { InitializationStatus = "Checking for a new version..." };
			try
			{
				if (await this.serverCommunicator.CheckForNewAppVersionAsync(appVersion))
				{
					this.mainWindow.Screen.Content = new DownloadingNewInstallerViewModel(Dispatcher);
					byte[] installer = await this.serverCommunicator.GetLatestWindowsInstallerAsync();
					string installerPath = Path.Combine(Path.GetTempPath(), "ElneTorSetup.msi");
					File.WriteAllBytes(installerPath, installer);
					// UseShellExecute lets the shell open the .msi with its registered handler;
					// the app then shuts down and returns before any device screen is built.
					Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
					Shutdown();
					return;
				}

				await deviceController.StartAsync(appVersion);
			}
			catch (Exception ex)
			{
				Logger.Error("Start-up failed: {0}", ex.ToString());
				this.mainWindow.Screen.Content = new ErrorViewModel(Dispatcher)
				{
					TitleText = "Could not start",
					DescriptionText = string.Format("The service could not be reached: {0}", ex.Message)
				};
				return;
			}

			this.mainWindow.Screen.Content = new TabControl
			{
				Items =
				{
					new TabItem { Header = "Device", Content = deviceController.ViewModel },
					new TabItem { Header = "Log", Content = this.logViewModel },
					new TabItem { Header = "Admin", Content = new AdminViewModel(Dispatcher, this.serverCommunicator) }
				}
			};
		}
	}
}
