/*
 * Runs the device updates in a fixed order against a Stubs Headset whose memory can be checked
 * afterwards. The headset gets a firmware version and two bootloader memory regions before its
 * device is created, and the product ID picks the packet table used for every step. The firmware
 * version is read first. The firmware update runs between ResetToBootloader and ResetToDevice, and
 * the EEPROM update and preset overwrite run after it. ChangePreset and the voice prompt update
 * run only when the product's table has those packets. Each result is printed next to a comparison
 * with the headset's memory.
 */
using System;
using System.IO;
using System.Linq;
using DeviceLib;
using RalriVel;
using RalriVel.UsbPackets;
using Stubs;

namespace DeviceUpdates
{
	/// <summary>
	/// Runs the four device updates on the headset stand-in:
	/// DeviceUpdates productID firmware.vtbhex eeprom.binary file.preset voiceprompt.mem
	/// </summary>
	public static class Program
	{
		// where the preset is written, above the EEPROM image
		const int PresetStartAddress = 0x8000;

		public static int Main(string[] args)
		{
			// Wrong usage exits with 2, so it can be told apart from a failed update, which exits
			// with 1.
			if (args.Length != 5)
			{
				Console.WriteLine("usage: DeviceUpdates productID firmware.vtbhex eeprom.binary file.preset voiceprompt.mem");
				return 2;
			}

			// The version given here is what GetFirmwareVersion reads back, so the first line
			// prints "1.0.0".
			var headset = new Headset(int.Parse(args[0])) { FirmwareVersion = new byte[] { 1, 0, 0 } };
			// Regions must exist before the firmware update, because QueryDevice lists them. With
			// DeviceFamily left at 1, each address holds one byte, so these regions hold 0x400 and
			// 0x0E bytes, and both start filled with 0xFF.
			headset.AddRegion(1, 0x1000, 0x400);
			headset.AddRegion(3, 0x300000, 0x0E);
			// CreateDevice opens the read handle before any command is written, so the answer to
			// the first command is not missed.
			UsbDevice device = headset.CreateDevice();
			var packets = UsbPacketInstances.GetPacketsForDevice(device.ProductID);
			// Starting at -1 makes the first call print, even when it reports 0%.
			int shownPercent = -1;
			// Prints only when the whole percent changes, on one console line through "\r": 0.504
			// and 0.509 both give 50, which is printed once. The three updates share this callback
			// and its last shown percent.
			Action<float> progress = p =>
			{
				if ((int)(p * 100) != shownPercent)
				{
					shownPercent = (int)(p * 100);
					Console.Write("\r  {0}%", shownPercent);
				}
			};

			// The version bytes are joined with dots, so { 1, 0, 0 } prints as "1.0.0".
			byte[] version = UsbCommunicator.DoCommunication(device, packets[UsbPacketIdentifier.GetFirmwareVersion]);
			Console.WriteLine("Firmware version: {0}", string.Join(".", version));

			Console.WriteLine("Firmware update");
			// From here on, the Headset treats each report as a bootloader command until
			// ResetToDevice.
			UsbCommunicator.DoCommunication(device, packets[UsbPacketIdentifier.ResetToBootloader]);
			bool firmwareUpdated = FirmwareUpdater.UpdateFirmware(new FirmwareUpdater.FirmwareUpdateData
			{
				Device = device,
				EraseDevicePacket = packets[UsbPacketIdentifier.EraseDevice],
				QueryDevicePacket = packets[UsbPacketIdentifier.QueryDevice],
				ProgramCompletePacket = packets[UsbPacketIdentifier.ProgramComplete],
				ProgramDevicePacket = packets[UsbPacketIdentifier.ProgramDevice],
				ReadProgramDataPacket = packets[UsbPacketIdentifier.ReadProgramData],
				SignFlashPacket = packets[UsbPacketIdentifier.SignFlash],
				BinaryData = File.ReadAllBytes(args[1]),
				OnProgressUpdate = progress
			});
			// Back in device mode, so that the EEPROM and preset commands that follow are
			// understood.
			UsbCommunicator.DoCommunication(device, packets[UsbPacketIdentifier.ResetToDevice]);
			// The leading "\n" ends the progress line left open by "\r".
			Console.WriteLine("\n  result: {0}", firmwareUpdated);

			Console.WriteLine("EEPROM update");
			byte[] eeprom = File.ReadAllBytes(args[2]);
			bool eepromUpdated = EEPromUpdater.UpdateEEProm(new EEPromUpdater.EEPromUpdateData
			{
				Device = device,
				EEPromCommandPacket = packets[UsbPacketIdentifier.WriteEEPromCommand],
				EEPromWriteDataPacket = packets[UsbPacketIdentifier.WriteEEPromData],
				EEPromReadDataPacket = packets[UsbPacketIdentifier.ReadEEPromData],
				BinaryData = eeprom,
				OnProgressUpdate = progress
			});
			// Only the image bytes from offset 64 to its end are compared: for a 1024-byte image,
			// that is bytes 64 to 1023.
			Console.WriteLine("\n  result: {0}, stand-in holds the image from address 64: {1}", eepromUpdated, headset.EEProm.Skip(64).Take(eeprom.Length - 64).SequenceEqual(eeprom.Skip(64)));

			Console.WriteLine("Preset overwrite");
			byte[] preset = File.ReadAllBytes(args[3]);
			bool presetWritten = PresetOverwriter.OverwritePreset(new PresetOverwriter.PresetOverwriteData
			{
				Device = device,
				EEPromCommandPacket = packets[UsbPacketIdentifier.WriteEEPromCommand],
				EEPromWriteDataPacket = packets[UsbPacketIdentifier.WriteEEPromData],
				EEPromReadDataPacket = packets[UsbPacketIdentifier.ReadEEPromData],
				BinaryData = preset,
				StartEEPromAddress = PresetStartAddress
			});
			// Compares the preset's length of bytes starting at 0x8000 (32768) with the preset
			// file.
			Console.WriteLine("  result: {0}, stand-in holds the preset: {1}", presetWritten, headset.EEProm.Skip(PresetStartAddress).Take(preset.Length).SequenceEqual(preset));

			// Only some products' packet tables hold ChangePreset, so the step is skipped for the
			// others.
			if (packets.ContainsKey(UsbPacketIdentifier.ChangePreset))
			{
				bool presetChanged = PresetOverwriter.ChangePreset(new PresetOverwriter.PresetChangeData
				{
					Device = device,
					ChangePresetPacket = packets[UsbPacketIdentifier.ChangePreset],
					PresetNumber = 2,
					PresetType = PresetType.Game
				});
				// PresetType is printed as the raw byte that the Headset stored from the report.
				Console.WriteLine("Preset change\n  result: {0}, stand-in preset number {1}, type byte {2}", presetChanged, headset.PresetNumber, headset.PresetType);
			}

			if (packets.ContainsKey(UsbPacketIdentifier.ProgramIsdData))
			{
				Console.WriteLine("Voice prompt update");
				byte[] voicePrompt = File.ReadAllBytes(args[4]);
				// the stand-in needs no pacing between reports
				packets[UsbPacketIdentifier.ProgramIsdData].DelayTime = TimeSpan.Zero;
				bool voicePromptUpdated = VoicePromptUpdater.UpdateVoicePrompt(new VoicePromptUpdater.VoicePromptUpdateData
				{
					Device = device,
					ProgramIsdDataPacket = packets[UsbPacketIdentifier.ProgramIsdData],
					BinaryData = voicePrompt,
					OnProgressUpdate = progress
				});
				Console.WriteLine("\n  result: {0}, stand-in holds the voice prompt: {1}", voicePromptUpdated, headset.VoicePrompt.SequenceEqual(voicePrompt));
			}

			// The preset change and voice prompt results don't affect the exit code: it is 0 only
			// when the firmware, EEPROM and preset steps all return true.
			return firmwareUpdated && eepromUpdated && presetWritten ? 0 : 1;
		}
	}
}
