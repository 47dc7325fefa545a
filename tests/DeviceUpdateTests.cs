/*
 * Drives the firmware, EEPROM, preset and voice-prompt updaters against an in-memory Headset from
 * Stubs, then checks the headset's memory. Firmware tests build Intel hex text with Record and
 * HexText and put a Headset into bootloader mode with a program region. They pass the bytes to
 * FirmwareUpdater with the packets that UsbPacketInstances returns for the device's ProductID.
 * EEPROM and preset tests use the same packet lookup and compare Headset.EEProm afterwards. One
 * test wraps the device stream in a TapStream to record and alter reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using DeviceLib;
using RalriVel;
using RalriVel.UsbPackets;
using Stubs;
using Xunit;

namespace Tests
{
	public class DeviceUpdateTests
	{
		/// <summary>
		/// Start of the program region the bootloader headset exposes; hex data records are
		/// addressed from here.
		/// </summary>
		const uint ProgramAddress = 0x1000;
		const int ProgramSize = 0x100;

		/// <summary>
		/// Builds one Intel hex record: byte count, 16-bit address high byte first, record type,
		/// the data, then a checksum that makes all bytes sum to zero mod 256, as uppercase hex
		/// after a colon. For example, Record(0, 1) has bytes 0,0,0,1 summing to 1, and -1 as a
		/// byte is 0xFF, giving :00000001FF.
		/// </summary>
		static string Record(int address, int type, params byte[] data)
		{
			var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
			bytes.AddRange(data);
			bytes.Add((byte)(-bytes.Sum(b => b)));
			return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + "\n";
		}

		static byte[] ProgramData()
		{
			// A varied, repeatable pattern so misplaced or dropped bytes show up: byte i is (7i+3)
			// mod 256, so 3, 10, 17 and so on.
			return Enumerable.Range(0, ProgramSize).Select(i => (byte)(i * 7 + 3)).ToArray();
		}

		/// <summary>
		/// An Intel hex file of ProgramData at ProgramAddress, in 16-byte records.
		/// </summary>
		static string HexText(byte[] data)
		{
			// A type 4 record with data 0,0 sets the upper address bits to zero, so the 16-bit
			// addresses of the data records are absolute.
			var text = new StringBuilder(Record(0, 4, 0, 0));
			for (int i = 0; i < data.Length; i += 16)
			{
				// For 0x100 bytes this gives 16 records at 0x1000, 0x1010 up to 0x10F0; Take(16)
				// shortens the last record when the length is not a multiple of 16.
				text.Append(Record((int)ProgramAddress + i, 0, data.Skip(i).Take(16).ToArray()));
			}
			return text.ToString();
		}

		static Headset Bootloader()
		{
			var headset = new Headset((int)BootloaderID.PX51) { InBootloader = true };
			headset.AddRegion(1, ProgramAddress, ProgramSize);
			headset.AddRegion(3, 0x300000, 0x0E);
			return headset;
		}

		static bool UpdateFirmware(Headset headset, string hexText)
		{
			// The device is created first because packets are chosen by its ProductID.
			UsbDevice device = headset.CreateDevice();
			var packets = UsbPacketInstances.GetPacketsForDevice(device.ProductID);
			// Returns the updater's result; exceptions it raises reach the caller, which
			// FirmwareUpdateRejectsBadInput relies on.
			return FirmwareUpdater.UpdateFirmware(new FirmwareUpdater.FirmwareUpdateData
			{
				Device = device,
				EraseDevicePacket = packets[UsbPacketIdentifier.EraseDevice],
				QueryDevicePacket = packets[UsbPacketIdentifier.QueryDevice],
				ProgramCompletePacket = packets[UsbPacketIdentifier.ProgramComplete],
				ProgramDevicePacket = packets[UsbPacketIdentifier.ProgramDevice],
				ReadProgramDataPacket = packets[UsbPacketIdentifier.ReadProgramData],
				SignFlashPacket = packets[UsbPacketIdentifier.SignFlash],
				BinaryData = Encoding.ASCII.GetBytes(hexText)
			});
		}

		/// <summary>
		/// Bundles an EEPROM image with the command, write-data and read-data packets chosen for
		/// the device's product.
		/// </summary>
		static EEPromUpdater.EEPromUpdateData EEPromUpdate(UsbDevice device, byte[] image)
		{
			var packets = UsbPacketInstances.GetPacketsForDevice(device.ProductID);
			return new EEPromUpdater.EEPromUpdateData
			{
				Device = device,
				EEPromCommandPacket = packets[UsbPacketIdentifier.WriteEEPromCommand],
				EEPromWriteDataPacket = packets[UsbPacketIdentifier.WriteEEPromData],
				EEPromReadDataPacket = packets[UsbPacketIdentifier.ReadEEPromData],
				BinaryData = image
			};
		}

		[Fact]
		public void FirmwareUpdateProgramsTheHexDataIntoTheRegion()
		{
			Headset headset = Bootloader();

			// The type 1 end-of-file record is appended; region 0 must then hold exactly the
			// generated bytes.
			Assert.True(UpdateFirmware(headset, HexText(ProgramData()) + Record(0, 1)));
			Assert.Equal(ProgramData(), headset.Regions[0].Data);
		}

		[Fact]
		public void FirmwareUpdateMapsHexByteAddressesToTwoBytesPerAddress()
		{
			var headset = new Headset((int)BootloaderID.PX51) { InBootloader = true, DeviceFamily = 2 };
			// The region is declared at half the hex address and half the size, 0x800 and 0x80,
			// yet must take all 0x100 hex bytes, so each region address holds two bytes.
			headset.AddRegion(1, ProgramAddress / 2, ProgramSize / 2);
			// the upper byte of each 16-bit instruction word is 0
			byte[] data = ProgramData().Select((b, i) => i % 4 == 3 ? (byte)0 : b).ToArray();

			// Unlike the test above, no end-of-file record is appended, and the update must still
			// succeed.
			Assert.True(UpdateFirmware(headset, HexText(data)));
			Assert.Equal(data, headset.Regions[0].Data);
		}

		[Fact]
		public void FirmwareUpdateRejectsBadInput()
		{
			string[] lines = HexText(ProgramData()).Split('\n');
			string checksum = lines[1].Substring(lines[1].Length - 2);
			// Adds one to the first data record's checksum, since lines[0] is the type 4 record,
			// wrapping at 0xFF so the record no longer sums to zero.
			lines[1] = lines[1].Substring(0, lines[1].Length - 2) + ((byte)(Convert.ToByte(checksum, 16) + 1)).ToString("X2");
			Assert.Contains("checksum", Assert.Throws<Exception>(() => UpdateFirmware(Bootloader(), string.Join("\n", lines))).Message);

			Headset unknownFamily = Bootloader();
			// A family value the updater does not handle must fail with a message naming
			// DeviceFamily.
			unknownFamily.DeviceFamily = 9;
			Assert.Contains("DeviceFamily", Assert.Throws<Exception>(() => UpdateFirmware(unknownFamily, HexText(ProgramData()))).Message);

			// the same data twice is more than the regions hold
			string tooMuch = HexText(ProgramData()) + HexText(ProgramData());
			Assert.Contains("too large", Assert.Throws<Exception>(() => UpdateFirmware(Bootloader(), tooMuch)).Message);
		}

		[Fact]
		public void EEPromUpdateWritesTheImageFromAddress64()
		{
			var headset = new Headset((int)ProductID.PX51);
			// 64 leading bytes plus four 64-byte chunks; the assertions expect bytes from 64 on to
			// land at the same EEPROM offsets and the first 64 to stay zero.
			byte[] image = Enumerable.Range(0, 64 + 4 * 64).Select(i => (byte)(i * 13)).ToArray();

			Assert.True(EEPromUpdater.UpdateEEProm(EEPromUpdate(headset.CreateDevice(), image)));
			Assert.Equal(image.Skip(64), headset.EEProm.Skip(64).Take(image.Length - 64));
			Assert.All(headset.EEProm.Take(64), b => Assert.Equal(0, b));

			// a short last chunk is written and verified, and what follows it is left alone
			var shortLast = new Headset((int)ProductID.PX51);
			Array.Fill(shortLast.EEProm, (byte)0xFF);
			// 100 bytes after the first 64 make one full chunk and one of 36 bytes; of the 128
			// bytes checked from 64, the last 28 must keep the 0xFF fill.
			byte[] odd = image.Take(64 + 100).ToArray();
			Assert.True(EEPromUpdater.UpdateEEProm(EEPromUpdate(shortLast.CreateDevice(), odd)));
			Assert.Equal(odd.Skip(64).Concat(Enumerable.Repeat((byte)0xFF, 28)), shortLast.EEProm.Skip(64).Take(128));
		}

		[Fact]
		public void EEPromUpdateThatReadsBackWrongFailsAfterThreePasses()
		{
			var headset = new Headset((int)ProductID.PX51);
			var written = new List<byte[]>();
			// Built by hand so every report passes through TapStream, which collects reports in
			// written and applies the lambda that flips byte 5, so verification cannot match.
			var device = new UsbDevice(headset.ProductID, Headset.ReportLength, Headset.ReportLength, () => new TapStream(headset.Open(), written, report => report[5] ^= 0xFF));
			device.OpenHandle(HandleType.Read);
			byte[] image = Enumerable.Range(0, 64 + 2 * 64).Select(i => (byte)i).ToArray();

			Assert.False(EEPromUpdater.UpdateEEProm(EEPromUpdate(device, image)));
			// Counts one report, picked out by bytes 1 to 4, that is sent once per pass; exactly
			// three shows three attempts before false is returned.
			Assert.Equal(3, written.Count(r => r[1] == 0x04 && r[2] == 0 && r[3] == 64 && r[4] == 64));
		}

		[Fact]
		public void PresetOverwriteAndChange()
		{
			var headset = new Headset((int)ProductID.PX51);
			UsbDevice device = headset.CreateDevice();
			var packets = UsbPacketInstances.GetPacketsForDevice(device.ProductID);
			byte[] preset = Enumerable.Range(0, 128).Select(i => (byte)(i + 5)).ToArray();
			Func<byte[], int, bool> overwrite = (data, address) => PresetOverwriter.OverwritePreset(new PresetOverwriter.PresetOverwriteData
			{
				Device = device,
				EEPromCommandPacket = packets[UsbPacketIdentifier.WriteEEPromCommand],
				EEPromWriteDataPacket = packets[UsbPacketIdentifier.WriteEEPromData],
				EEPromReadDataPacket = packets[UsbPacketIdentifier.ReadEEPromData],
				BinaryData = data,
				StartEEPromAddress = address
			});

			// The preset lands at the given address with no 64-byte skip, unlike the EEPROM image.
			Assert.True(overwrite(preset, 0x8000));
			Assert.Equal(preset, headset.EEProm.Skip(0x8000).Take(preset.Length));
			// a preset that ends in a short chunk
			Assert.True(overwrite(preset.Take(100).ToArray(), 0x9000));
			Assert.Equal(preset.Take(100), headset.EEProm.Skip(0x9000).Take(100));

			// The assertions expect the headset to record number 3 and type value 0 for Chat.
			Assert.True(PresetOverwriter.ChangePreset(new PresetOverwriter.PresetChangeData
			{
				Device = device,
				ChangePresetPacket = packets[UsbPacketIdentifier.ChangePreset],
				PresetNumber = 3,
				PresetType = PresetType.Chat
			}));
			Assert.Equal(3, headset.PresetNumber);
			Assert.Equal(0, headset.PresetType);
		}

		[Fact]
		public void VoicePromptUpdateSendsTheImageInOrder()
		{
			var headset = new Headset((int)ProductID.XP510);
			UsbDevice device = headset.CreateDevice();
			var packet = UsbPacketInstances.GetPacketsForDevice(device.ProductID)[UsbPacketIdentifier.ProgramIsdData];
			// No delay between packets, so the test does not wait between the many packets a
			// 131072-byte image needs.
			packet.DelayTime = TimeSpan.Zero;
			var image = new byte[131072];
			// A fixed seed gives the same image every run, and random bytes reveal reordered or
			// repeated packets.
			new Random(1).NextBytes(image);

			Assert.True(VoicePromptUpdater.UpdateVoicePrompt(new VoicePromptUpdater.VoicePromptUpdateData
			{
				Device = device,
				ProgramIsdDataPacket = packet,
				BinaryData = image
			}));
			Assert.Equal(image, headset.VoicePrompt);
		}
	}
}
