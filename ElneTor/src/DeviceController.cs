/*
 * Everything that touches the USB device runs on pool threads under deviceLocker. StartAsync and
 * DevicesChanged queue RefreshDevice, and the screen's commands go through RunOnDevice, so a
 * refresh cannot connect to the bootloader while a firmware update is running. Connect and
 * Disconnect set and clear device and identity together, and the other device methods check those
 * two fields before using the headset. Outside StartAsync, service calls block on Result, which
 * ties up a pool thread rather than the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Common;
using Common.Models;
using Common.Wpf;
using DeviceLib;
using ElneTor.Models;
using ElneTor.ViewModels;
using RalriVel;
using RalriVel.UsbPackets;

namespace ElneTor
{
	/// <summary>
	/// Joins the device screen to the connected headset: fills DeviceViewModel when one comes,
	/// resets it when it goes, and runs its firmware update and restore. Device work runs on pool
	/// threads, one piece at a time, since UsbCommunicator blocks.
	/// </summary>
	public class DeviceController
	{
		/// <summary>
		/// WaitForDevice polls every 500 ms, so this allows about 30 searches for the device before
		/// it throws.
		/// </summary>
		private static readonly TimeSpan BootloaderWaitTime = TimeSpan.FromSeconds(15);

		private readonly Dispatcher dispatcher;
		private readonly ServerCommunicator serverCommunicator;
		private readonly AppData appData;
		/// <summary>
		/// Monitor locks are reentrant, so UpdateFirmware already holds this lock inside
		/// RunOnDevice and can still call RefreshDevice at its end without deadlocking.
		/// </summary>
		private readonly object deviceLocker = new object();
		/// <summary>
		/// This list stays empty until StartAsync reads the service's list, and RefreshDevice looks
		/// only for the product and bootloader IDs listed here.
		/// </summary>
		private List<DeviceIdentity> deviceList = new List<DeviceIdentity>();
		private DeviceIdentity identity;
		private UsbDevice device;
		/// <summary>
		/// This field is set before the write is queued, so a write that fails is not retried when
		/// the same prompt is selected again.
		/// </summary>
		private VoicePrompt chosenVoicePrompt;
		private System.Version appVersion;

		public DeviceViewModel ViewModel { get; private set; }

		public DeviceController(Dispatcher dispatcher, ServerCommunicator serverCommunicator, AppData appData)
		{
			this.dispatcher = dispatcher;
			this.serverCommunicator = serverCommunicator;
			this.appData = appData;

			var parameters = new DeviceViewModelCreationParams
			{
				ShowFirmwareUpdateYesNoCommand = new RelayCommand(param => AskThenRun("Update the headset's firmware?", UpdateFirmware)),
				ShowRestoreYesNoCommand = new RelayCommand(param => AskThenRun("Restore the headset's settings?", Restore))
			};
			this.ViewModel = new DeviceViewModel(dispatcher, parameters);
			this.ViewModel.PropertyChanged += (sender, args) =>
			{
				// A list that is shown again sets its selection again; only a new choice is written.
				VoicePrompt chosen = this.ViewModel.SelectedVoicePrompt;
				if (args.PropertyName == "SelectedVoicePrompt" && chosen != null && chosen != this.chosenVoicePrompt)
				{
					this.chosenVoicePrompt = chosen;
					RunOnDevice(() => WriteChosenVoicePrompt(chosen));
				}
			};
		}

		/// <summary>
		/// Posts the app's start, reads the service's device list and starts watching for headsets.
		/// </summary>
		public async Task StartAsync(System.Version appVersion)
		{
			this.appVersion = appVersion;
			var details = UserDetails();
			details[DBEnums.TrackingDataID.UserPlatformVersion] = Environment.OSVersion.Version.ToString();
			details[DBEnums.TrackingDataID.UserDeviceModel] = SystemInfo.GetDeviceModel();
			details[DBEnums.TrackingDataID.AppVersion] = appVersion.ToString(3);
			Post(DBEnums.TrackingEventID.User, details);

			// The list has to be in place before the watcher is subscribed, because every refresh
			// builds its product IDs from it. A failure here propagates to App's start-up error
			// screen.
			this.deviceList = (await this.serverCommunicator.GetDeviceListAsync()).ToList();
			// Each change notice queues its own refresh, and the lock makes those refreshes run
			// one at a time.
			UsbDeviceFinder.DevicesChanged += (sender, args) => Task.Run(() => RefreshDevice());
			// This first refresh finds a headset that was already plugged in. Its task is not
			// awaited, and RefreshDevice logs its own failures.
			_ = Task.Run(() => RefreshDevice());
		}

		private void RefreshDevice()
		{
			lock (this.deviceLocker)
			{
				try
				{
					// Both IDs are searched, so a headset left in its bootloader is found too.
					var productIDs = this.deviceList.Select(d => d.ProductID).Concat(this.deviceList.Select(d => d.BootloadProductID));
					UsbDevice found = UsbDeviceFinder.Find(productIDs);
					// A changed product ID, as when a reset moves the headset into its bootloader,
					// counts as a disconnect followed by a fresh connect in the same pass.
					if (this.device != null && (found == null || found.ProductID != this.device.ProductID))
					{
						Disconnect();
					}
					if (found != null && this.device == null)
					{
						Connect(found);
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Headset connection failed: {0}", ex.ToString());
				}
			}
		}

		private void Connect(UsbDevice found)
		{
			this.device = found;
			this.device.OpenHandle(HandleType.Read);
			this.device.OpenHandle(HandleType.Write);
			// The lookup matches either ID, so a bootloader device still gets its headset's
			// identity, and productID below is always the headset's own ID.
			this.identity = this.deviceList.First(d => d.ProductID == found.ProductID || d.BootloadProductID == found.ProductID);
			int productID = this.identity.ProductID;
			Logger.Info("Headset connected: {0}", this.identity.Name);

			this.ViewModel.ProductID = productID;
			this.ViewModel.BootloaderProductID = this.identity.BootloadProductID;
			this.ViewModel.Name = this.identity.Name;
			this.ViewModel.DeviceSupportsPresets = this.identity.DeviceCapabilities.HasFlag(DeviceCapability.SupportsCustomPresets);
			this.ViewModel.IsCnxDevice = this.identity.DeviceCapabilities.HasFlag(DeviceCapability.IsCnxDevice);
			this.ViewModel.RefreshDeviceConnectionString();

			// A headset left in its bootloader has no firmware version to read, so it shows as
			// needing the update.
			if (found.ProductID == productID)
			{
				var packets = UsbPacketInstances.GetPacketsForDevice(productID);
				// Three bytes are read as major, minor and release, so bytes 1, 4, 2 give version
				// 1.4.2. Any other length leaves FirmwareVersion unchanged.
				byte[] version = UsbCommunicator.DoCommunication(this.device, packets[UsbPacketIdentifier.GetFirmwareVersion]);
				if (version.Length == 3)
				{
					this.ViewModel.FirmwareVersion = new Common.Models.Version { MajorVersion = version[0], MinorVersion = version[1], ReleaseVersion = version[2] };
				}
			}
			this.ViewModel.NotifyOfPropertyChange("DeviceFirmwareString");

			// Connect runs on a pool thread, so Result blocks only that thread while the service
			// answers.
			Common.Models.Version latest = this.serverCommunicator.GetFirmwareListAsync(productID).Result;
			this.ViewModel.FirmwareNeedsUpdate = IsOlder(this.ViewModel.FirmwareVersion, latest);
			this.ViewModel.FirmwareStatus = this.ViewModel.FirmwareNeedsUpdate ? "A firmware update is available" : "Firmware is up to date";

			var details = UserDetails();
			details[DBEnums.TrackingDataID.HeadsetProductID] = productID.ToString();
			details[DBEnums.TrackingDataID.HeadsetFirmwareVersion] = VersionString(this.ViewModel.FirmwareVersion);
			Post(DBEnums.TrackingEventID.Headset, details);

			var gamePresets = this.serverCommunicator.GetPresetListAsync(productID, DBEnums.PresetType.GamePresets).Result;
			var chatPresets = this.serverCommunicator.GetPresetListAsync(productID, DBEnums.PresetType.ChatPresets).Result;
			// Voice prompts are fetched only for headsets with that capability; other headsets get
			// an empty sequence, which Fill turns into an empty collection.
			var voicePrompts = this.identity.DeviceCapabilities.HasFlag(DeviceCapability.SupportsCustomVoicePrompts)
				? this.serverCommunicator.GetVoicePromptListAsync(productID).Result
				: Enumerable.Empty<VoicePrompt>();

			// These collections are bound to the screen, so they are filled on the UI thread, and
			// Invoke waits until that is done.
			this.dispatcher.Invoke(() =>
			{
				Fill(this.ViewModel.AvailableGamePresets, gamePresets);
				Fill(this.ViewModel.AvailableChatPresets, chatPresets);
				Fill(this.ViewModel.AvailableVoicePrompts, voicePrompts);
				// No prompt is chosen until the user picks one; index 0 would choose the first when
				// its tab is shown.
				this.ViewModel.SelectedAvailableVoicePromptIndex = -1;
			});

			// The icon is loaded last and a failure is only logged, so a missing icon never undoes
			// the connection set up above.
			try
			{
				byte[] icon = LoadIcon(productID);
				this.dispatcher.Invoke(() => this.ViewModel.PngImageBytes = icon);
			}
			catch (Exception ex)
			{
				Logger.Error("Headset icon could not be read: {0}", ex.ToString());
			}
		}

		private void Disconnect()
		{
			Logger.Info("Headset disconnected");
			this.device.CloseHandle(HandleType.Read);
			this.device.CloseHandle(HandleType.Write);
			// Device and identity are cleared together, so from here on InDeviceMode and
			// AskThenRun treat the headset as gone.
			this.device = null;
			this.identity = null;
			this.ViewModel.ResetValues();
			this.ViewModel.NotifyOfPropertyChange("DeviceFirmwareString");
			this.ViewModel.RefreshDeviceConnectionString();
			this.ViewModel.FirmwareNeedsUpdate = false;
			this.ViewModel.FirmwareStatus = null;
			this.dispatcher.Invoke(() =>
			{
				this.ViewModel.AvailableGamePresets.Clear();
				this.ViewModel.AvailableChatPresets.Clear();
				this.ViewModel.AvailableVoicePrompts.Clear();
			});
		}

		/// <summary>
		/// The icon saved for the product, downloaded first when its hash differs from the
		/// service's.
		/// </summary>
		private byte[] LoadIcon(int productID)
		{
			// Example: for product 1234, a missing saved hash or one that differs from the
			// service's downloads 1234.png, writes it to the icon path, then stores the hash and
			// saves the app data file.
			string serverHash = this.serverCommunicator.GetHashAsync(productID, ServerCommunicator.StorageType.Icon).Result;
			string localHash;
			if (!this.appData.TryGetIconHash(productID, out localHash) || localHash != serverHash)
			{
				byte[] icon = this.serverCommunicator.GetFileAsync(string.Format("{0}.png", productID), ServerCommunicator.StorageType.Icon).Result;
				// The hash is stored only after the file is written, so a failed write leaves the
				// old hash in place and the next connect downloads again.
				File.WriteAllBytes(this.appData.GetIconPath(productID), icon);
				this.appData.SetIconHash(productID, serverHash);
				this.appData.SaveXmlFile();
			}
			return File.ReadAllBytes(this.appData.GetIconPath(productID));
		}

		/// <summary>
		/// This runs on the UI thread from the screen's commands. Nothing happens when no headset
		/// is connected or when the answer is anything but Yes.
		/// </summary>
		private void AskThenRun(string question, Action action)
		{
			if (this.identity == null || MessageBox.Show(question, "ElneTor", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
			{
				return;
			}

			RunOnDevice(action);
		}

		/// <summary>
		/// Runs device work on a pool thread under the device lock; a failure is logged and shown.
		/// </summary>
		private void RunOnDevice(Action action)
		{
			Task.Run(() =>
			{
				lock (this.deviceLocker)
				{
					try
					{
						// The action runs inside the lock, so a refresh triggered by the device's
						// own reset waits until the action has finished.
						action();
					}
					catch (Exception ex)
					{
						Logger.Error("Headset update failed: {0}", ex.ToString());
						this.ViewModel.FirmwareStatus = "The update failed";
					}
				}
			});
		}

		/// <summary>
		/// Updates the connected product, then each product the service updates with it that is
		/// connected too, and reads the headset again.
		/// </summary>
		private void UpdateFirmware()
		{
			// The identity is kept before Disconnect clears it, and disconnecting first closes
			// this app's handles before the headset is reset.
			DeviceIdentity updated = this.identity;
			Disconnect();

			UpdateFirmware(updated);
			// Siblings are handled only after the connected product, and only those listed in
			// deviceList and found under either of their IDs; the rest are skipped.
			foreach (int sibling in this.serverCommunicator.GetRequiredFirmwareUpdateDevicesAsync(updated.ProductID).Result)
			{
				DeviceIdentity siblingIdentity = this.deviceList.FirstOrDefault(d => d.ProductID == sibling);
				if (siblingIdentity != null && UsbDeviceFinder.Find(new[] { sibling, siblingIdentity.BootloadProductID }) != null)
				{
					UpdateFirmware(siblingIdentity);
				}
			}

			RefreshDevice();
		}

		private void UpdateFirmware(DeviceIdentity target)
		{
			byte[] firmware = this.serverCommunicator.GetFileAsync(string.Format("{0}.vtbhex", target.ProductID), ServerCommunicator.StorageType.Firmware).Result;

			// A headset already in its bootloader is not found under its product ID.
			UsbDevice headset = UsbDeviceFinder.Find(new[] { target.ProductID });
			if (headset != null)
			{
				headset.OpenHandle(HandleType.Write);
				UsbCommunicator.DoCommunication(headset, UsbPacketInstances.GetPacketsForDevice(target.ProductID)[UsbPacketIdentifier.ResetToBootloader]);
				headset.CloseHandle(HandleType.Write);
			}

			// This throws if the bootloader does not appear in time; RunOnDevice then logs the
			// error and shows the failure status.
			UsbDevice bootloader = WaitForDevice(target.BootloadProductID);
			var packets = UsbPacketInstances.GetPacketsForDevice(target.BootloadProductID);
			// Progress is formatted with P0, which multiplies by 100, so a progress of 0.42 is
			// shown as 42 percent in the current culture's form.
			bool success = FirmwareUpdater.UpdateFirmware(new FirmwareUpdater.FirmwareUpdateData
			{
				Device = bootloader,
				EraseDevicePacket = packets[UsbPacketIdentifier.EraseDevice],
				QueryDevicePacket = packets[UsbPacketIdentifier.QueryDevice],
				ProgramCompletePacket = packets[UsbPacketIdentifier.ProgramComplete],
				ProgramDevicePacket = packets[UsbPacketIdentifier.ProgramDevice],
				ReadProgramDataPacket = packets[UsbPacketIdentifier.ReadProgramData],
				SignFlashPacket = packets[UsbPacketIdentifier.SignFlash],
				BinaryData = firmware,
				OnProgressUpdate = progress => this.ViewModel.FirmwareStatus = string.Format("Updating {0} firmware: {1:P0}", target.Name, progress)
			});
			// The reset to device mode is sent whether or not programming succeeded, and both
			// bootloader handles are then closed.
			UsbCommunicator.DoCommunication(bootloader, packets[UsbPacketIdentifier.ResetToDevice]);
			bootloader.CloseHandle(HandleType.Read);
			bootloader.CloseHandle(HandleType.Write);

			this.ViewModel.FirmwareStatus = success ? "Firmware updated" : "The firmware update failed";
			if (success)
			{
				var details = UserDetails();
				details[DBEnums.TrackingDataID.HeadsetProductID] = target.ProductID.ToString();
				// The version posted is the service's latest for the product, not a version read
				// back from the headset.
				details[DBEnums.TrackingDataID.HeadsetFirmwareVersion] = VersionString(this.serverCommunicator.GetFirmwareListAsync(target.ProductID).Result);
				Post(DBEnums.TrackingEventID.FirmwareUpdate, details);
			}
		}

		/// <summary>
		/// Waits for a headset to come back under another product ID, as it does after a reset.
		/// </summary>
		private static UsbDevice WaitForDevice(int productID)
		{
			// DateTime.Now is the local clock, and the deadline is checked only after a failed
			// search, so the wait can run up to half a second past it.
			DateTime giveUpTime = DateTime.Now + BootloaderWaitTime;
			UsbDevice found;
			while ((found = UsbDeviceFinder.Find(new[] { productID })) == null)
			{
				if (DateTime.Now > giveUpTime)
				{
					throw new Exception(string.Format("Device {0} did not appear", productID));
				}
				Thread.Sleep(TimeSpan.FromMilliseconds(500));
			}
			found.OpenHandle(HandleType.Read);
			found.OpenHandle(HandleType.Write);
			return found;
		}

		/// <summary>
		/// Writes the product's EEPROM image and, where the headset takes custom voice prompts, its
		/// default voice prompt.
		/// </summary>
		private void Restore()
		{
			// Sent to the bootloader, the device table's WriteEEPromCommand (0x04) would erase it.
			if (!InDeviceMode())
			{
				Logger.Info("Restore needs the headset itself, not its bootloader");
				return;
			}

			int productID = this.identity.ProductID;
			var packets = UsbPacketInstances.GetPacketsForDevice(productID);
			byte[] eeprom = this.serverCommunicator.GetFileAsync(string.Format("{0}.binary", productID), ServerCommunicator.StorageType.EEProm).Result;
			bool success = EEPromUpdater.UpdateEEProm(new EEPromUpdater.EEPromUpdateData
			{
				Device = this.device,
				EEPromCommandPacket = packets[UsbPacketIdentifier.WriteEEPromCommand],
				EEPromWriteDataPacket = packets[UsbPacketIdentifier.WriteEEPromData],
				EEPromReadDataPacket = packets[UsbPacketIdentifier.ReadEEPromData],
				BinaryData = eeprom
			});
			Logger.Info("EEPROM restore {0}", success ? "succeeded" : "failed");

			// Both checks are needed: the capability comes from the service's device list, and the
			// packet comes from the device's own packet table.
			if (this.identity.DeviceCapabilities.HasFlag(DeviceCapability.SupportsCustomVoicePrompts) && packets.ContainsKey(UsbPacketIdentifier.ProgramIsdData))
			{
				// The service's answer is used as a storage path, which WriteVoicePrompt downloads
				// and writes.
				WriteVoicePrompt(packets, this.serverCommunicator.GetDefaultVoicePromptAsync(productID).Result);
			}
		}

		/// <summary>
		/// Writes a prompt chosen from the list when the headset itself is connected and takes
		/// voice prompts, and posts the transfer.
		/// </summary>
		private void WriteChosenVoicePrompt(VoicePrompt chosen)
		{
			// This returns quietly while no headset, or only its bootloader, is connected, so the
			// selection is remembered but not written.
			if (!InDeviceMode())
			{
				return;
			}

			var packets = UsbPacketInstances.GetPacketsForDevice(this.identity.ProductID);
			// Tracking is posted only when the write succeeded, with the prompt's display name
			// sent as the preset name.
			if (packets.ContainsKey(UsbPacketIdentifier.ProgramIsdData) && WriteVoicePrompt(packets, chosen.StoragePath))
			{
				var details = UserDetails();
				details[DBEnums.TrackingDataID.HeadsetProductID] = this.identity.ProductID.ToString();
				details[DBEnums.TrackingDataID.PresetName] = chosen.DisplayName;
				Post(DBEnums.TrackingEventID.PresetTransfer, details);
			}
		}

		private bool WriteVoicePrompt(Dictionary<UsbPacketIdentifier, UsbPacket> packets, string storagePath)
		{
			bool success = VoicePromptUpdater.UpdateVoicePrompt(new VoicePromptUpdater.VoicePromptUpdateData
			{
				Device = this.device,
				ProgramIsdDataPacket = packets[UsbPacketIdentifier.ProgramIsdData],
				BinaryData = this.serverCommunicator.GetFileAsync(storagePath, ServerCommunicator.StorageType.VoicePrompt).Result
			});
			Logger.Info("Voice prompt {0} {1}", storagePath, success ? "written" : "failed");
			return success;
		}

		private bool InDeviceMode()
		{
			// This is true only with the headset itself connected: device and identity are set,
			// and the device is under the headset's product ID rather than the bootloader's.
			return this.device != null && this.identity != null && this.device.ProductID == this.identity.ProductID;
		}

		private static bool IsOlder(Common.Models.Version version, Common.Models.Version latest)
		{
			// Compares major, then minor, then release: 1.4.2 against 1.5.0 is older because 4 <
			// 5, and equal versions are not older.
			return version.MajorVersion != latest.MajorVersion ? version.MajorVersion < latest.MajorVersion
				: version.MinorVersion != latest.MinorVersion ? version.MinorVersion < latest.MinorVersion
				: version.ReleaseVersion < latest.ReleaseVersion;
		}

		private static string VersionString(Common.Models.Version version)
		{
			return string.Format("{0}.{1}.{2}", version.MajorVersion, version.MinorVersion, version.ReleaseVersion);
		}

		/// <summary>
		/// A new dictionary is built on each call, so each caller adds its own keys without
		/// touching another event's details.
		/// </summary>
		private static Dictionary<DBEnums.TrackingDataID, string> UserDetails()
		{
			return new Dictionary<DBEnums.TrackingDataID, string>
			{
				{ DBEnums.TrackingDataID.UserIdentifier, SystemInfo.GetUniqueIdentifier() },
				{ DBEnums.TrackingDataID.UserPlatform, "Windows" }
			};
		}

		/// <summary>
		/// Tracking is sent without waiting; a failed post is only logged.
		/// </summary>
		private void Post(DBEnums.TrackingEventID eventID, Dictionary<DBEnums.TrackingDataID, string> details)
		{
			// The continuation runs only when the post faults; the task's AggregateException is
			// unwrapped to its first inner exception for the log.
			this.serverCommunicator.PostTrackingDataAsync(eventID, details).ContinueWith(
				task => Logger.Error("Tracking failed: {0}", task.Exception.InnerException.Message),
				TaskContinuationOptions.OnlyOnFaulted);
		}

		private static void Fill<T>(ObservableCollection<T> collection, IEnumerable<T> items)
		{
			collection.Clear();
			foreach (var item in items)
			{
				collection.Add(item);
			}
		}
	}
}
