/*
 * Checks the USB packet tables chosen per product, and UsbCommunicator talking to a stub Headset.
 * Each device's stream is the headset's stream wrapped in a TapStream, so a test can count the
 * written reports and corrupt the replies. Read and write handles are opened before any
 * DoCommunication call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DeviceLib;
using RalriVel;
using RalriVel.UsbPackets;
using Stubs;
using Xunit;

namespace Tests
{
	public class UsbPacketTests
	{
		/// <summary>
		/// Single throws unless the firmware version response has exactly one value, whose Offset
		/// is where the version starts in the reply.
		/// </summary>
		static int FirmwareVersionOffset(Dictionary<UsbPacketIdentifier, UsbPacket> packets)
		{
			return packets[UsbPacketIdentifier.GetFirmwareVersion].Response.ResponseValues.Single().Offset;
		}

		[Fact]
		public void PacketTablesDifferPerProduct()
		{
			var common = UsbPacketInstances.GetPacketsForDevice(0x1234);
			// 0x1234 matches no listed product, so it gets the common table: 14 packets, with the
			// version at offset 0x1D (29).
			Assert.Equal(14, common.Count);
			Assert.Contains(UsbPacketIdentifier.ProgramIsdData, common.Keys);
			Assert.Equal(0x1D, FirmwareVersionOffset(common));

			var px51 = UsbPacketInstances.GetPacketsForDevice((int)ProductID.PX51);
			// PX51 is the common table plus exactly ChangePreset and EditCram; both sides are
			// sorted, so key order does not matter.
			Assert.Equal(common.Keys.Concat(new[] { UsbPacketIdentifier.ChangePreset, UsbPacketIdentifier.EditCram }).OrderBy(k => k), px51.Keys.OrderBy(k => k));

			var i60 = UsbPacketInstances.GetPacketsForDevice((int)ProductID.i60);
			Assert.DoesNotContain(UsbPacketIdentifier.ProgramIsdData, i60.Keys);
			Assert.Contains(UsbPacketIdentifier.PowerUp, i60.Keys);
			// The i60 table drops ProgramIsdData, adds PowerUp and reads the version at offset 3.
			Assert.Equal(3, FirmwareVersionOffset(i60));

			var z300 = UsbPacketInstances.GetPacketsForDevice((int)ProductID.Z300);
			// Z300 keeps the common keys but moves the version offset to 3.
			Assert.Equal(common.Keys.OrderBy(k => k), z300.Keys.OrderBy(k => k));
			Assert.Equal(3, FirmwareVersionOffset(z300));
		}

		[Fact]
		public void CallerSlotsAreFilledInOrderFromBytesAndByteArrays()
		{
			var headset = new Headset((int)BootloaderID.PX51) { InBootloader = true };
			// This creates a 0x40-byte region at address 0x1000; its byte 3 is set to 0xAB so it
			// shows up in the reply.
			headset.AddRegion(1, 0x1000, 0x40);
			headset.Regions[0].Data[3] = 0xAB;
			var written = new List<byte[]>();
			var device = new UsbDevice(headset.ProductID, Headset.ReportLength, Headset.ReportLength, () => new TapStream(headset.Open(), written));
			device.OpenHandle(HandleType.Read);
			device.OpenHandle(HandleType.Write);
			var readProgramData = UsbPacketInstances.GetPacketsForDevice(device.ProductID)[UsbPacketIdentifier.ReadProgramData];

			// The arguments fill the request's slots in order: the 4-byte array and then the
			// single byte.
			byte[] result = UsbCommunicator.DoCommunication(device, readProgramData, new byte[] { 0x00, 0x10, 0x00, 0x00 }, (byte)4);

			// The first two bytes come from the packet, then the array's bytes 00 10 00 00, then
			// the byte 04.
			Assert.Equal(new byte[] { 0x00, 0x07, 0x00, 0x10, 0x00, 0x00, 0x04 }, written.Single().Take(7));
			Assert.Equal(65, result.Length);
			// The 4 bytes read end the 65-byte reply at indexes 61 to 64. Region bytes 0 to 2 read
			// as 0xFF, and byte 3 gives 0xAB.
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xAB }, result.Skip(61));

			// An int 4 instead of (byte)4 is refused, so the slots check argument types.
			Assert.Contains("Invalid argument type", Assert.Throws<Exception>(() => UsbCommunicator.DoCommunication(device, readProgramData, new byte[4], 4)).Message);
		}

		[Fact]
		public void ISeriesFirmwareVersionIsRetriedWhenTheEchoDiffers()
		{
			var headset = new Headset((int)ProductID.i60) { FirmwareVersion = new byte[] { 3, 0, 2 } };
			var written = new List<byte[]>();
			bool echoWrong = false;
			// XOR with 0 leaves reply byte 1 unchanged; XOR with 0xFF flips all of its bits, so
			// the echo no longer matches.
			var device = new UsbDevice(headset.ProductID, Headset.ReportLength, Headset.ReportLength, () => new TapStream(headset.Open(), written, report => report[1] ^= (byte)(echoWrong ? 0xFF : 0)));
			device.OpenHandle(HandleType.Read);
			device.OpenHandle(HandleType.Write);
			var getFirmwareVersion = UsbPacketInstances.GetPacketsForDevice(device.ProductID)[UsbPacketIdentifier.GetFirmwareVersion];

			Assert.Equal(new byte[] { 3, 0, 2 }, UsbCommunicator.DoCommunication(device, getFirmwareVersion));
			// A matching echo needs one write only.
			Assert.Single(written);

			echoWrong = true;
			Assert.Empty(UsbCommunicator.DoCommunication(device, getFirmwareVersion));
			// With the echo always wrong, the second call makes three writes (the count goes from
			// 1 to 4) and then returns an empty array.
			Assert.Equal(4, written.Count);
		}

		[Fact]
		public void ISeriesDevicesAreKnownInBothModes()
		{
			var iSeries = new[] { ProductID.i10, ProductID.i30, ProductID.i60, ProductID.i60_Transmitter, ProductID.i70, ProductID.i70_Transmitter };
			// Only the six listed products may count as I-series, checked across every ProductID
			// value.
			foreach (ProductID productID in Enum.GetValues<ProductID>())
			{
				Assert.Equal(iSeries.Contains(productID), ProductIDs.IsISeriesDevice((int)productID));
				BootloaderID bootloaderID;
				// Where a BootloaderID member has the same name as the product, its value must be
				// classified the same way.
				if (Enum.TryParse(productID.ToString(), out bootloaderID))
				{
					Assert.Equal(iSeries.Contains(productID), ProductIDs.IsISeriesDevice((int)bootloaderID));
				}
			}
		}
	}
}
