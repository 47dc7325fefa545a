// Stand-in for a USB headset: it answers the HID reports of RalriVel's packet tables as the
// headset and its bootloader would, over streams that a DeviceLib.UsbDevice opens. No headset can
// be had here; its memory is real, so what is read back is what was written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceLib;
using RalriVel.UsbPackets;

namespace Stubs
{
	public class Headset
	{
		public const int ReportLength = 65;

		public class MemoryRegion
		{
			public byte Type { get; set; }
			public uint Address { get; set; }
			public uint Size { get; set; }
			public byte[] Data { get; set; }
		}

		private readonly List<ReportStream> openStreams = new List<ReportStream>();
		private int pendingEEPromAddress = -1;
		private int pendingEEPromLength;
		private bool voicePromptOpen;

		public Headset(int productID)
		{
			ProductID = productID;
			EEProm = new byte[0x10000];
			VoicePrompt = new List<byte>();
			Regions = new List<MemoryRegion>();
			BytesPerPacket = 0x3a;
			DeviceFamily = 1;
		}

		public int ProductID { get; private set; }
		public bool InBootloader { get; set; }

		// device mode
		public byte[] FirmwareVersion { get; set; }
		public byte[] EEProm { get; private set; }
		public int PresetNumber { get; private set; }
		public int PresetType { get; private set; }
		public List<byte> VoicePrompt { get; private set; }

		// bootloader mode
		public byte BytesPerPacket { get; set; }
		public byte DeviceFamily { get; set; }
		public List<MemoryRegion> Regions { get; private set; }

		// family 2 holds two bytes at each address; set DeviceFamily before adding regions
		private uint BytesPerAddress { get { return DeviceFamily == 2 ? 2u : 1u; } }

		public void AddRegion(byte type, uint address, uint size)
		{
			var region = new MemoryRegion { Type = type, Address = address, Size = size, Data = new byte[size * BytesPerAddress] };
			Fill(region.Data, 0xFF);
			Regions.Add(region);
		}

		/// <summary>
		/// A new handle: a stream of whole reports.
		/// </summary>
		public Stream Open()
		{
			return new ReportStream(this);
		}

		/// <summary>
		/// A device over this headset, with both handles open.
		/// </summary>
		public UsbDevice CreateDevice()
		{
			var device = new UsbDevice(ProductID, ReportLength, ReportLength, Open);
			device.OpenHandle(HandleType.Read);
			device.OpenHandle(HandleType.Write);
			return device;
		}

		private void Receive(byte[] report)
		{
			byte[] answer;
			lock (this)
			{
				answer = InBootloader ? HandleBootloaderReport(report) : HandleDeviceReport(report);
			}
			if (answer == null)
			{
				return;
			}
			lock (openStreams)
			{
				foreach (var stream in openStreams)
				{
					stream.Reports.Add((byte[])answer.Clone());
				}
			}
		}

		private byte[] HandleDeviceReport(byte[] report)
		{
			// the report after WriteEEPromCommand carries the data from byte 1
			if (pendingEEPromAddress >= 0)
			{
				Array.Copy(report, 1, EEProm, pendingEEPromAddress, pendingEEPromLength);
				pendingEEPromAddress = -1;
				return null;
			}

			var answer = new byte[ReportLength];
			answer[1] = report[1];
			int address = report[2] << 8 | report[3];
			switch (report[1])
			{
				case 0x0b: // GetFirmwareVersion
					int offset = UsbPacketInstances.GetPacketsForDevice(ProductID)[UsbPacketIdentifier.GetFirmwareVersion].Response.ResponseValues.First().Offset;
					Array.Copy(FirmwareVersion, 0, answer, offset, FirmwareVersion.Length);
					return answer;
				case 0x04: // WriteEEPromCommand
					pendingEEPromAddress = address;
					pendingEEPromLength = report[4];
					return null;
				case 0x05: // ReadEEPromData
					Array.Copy(EEProm, address, answer, 1, report[4]);
					return answer;
				case 0x0c: // ChangePreset
					PresetNumber = report[2];
					PresetType = report[3];
					return null;
				case 0x06: // ProgramIsdData: 0xFF opens a transfer, 0 closes it, else that many bytes follow
					if (report[2] == 0xFF)
					{
						VoicePrompt.Clear();
						voicePromptOpen = true;
					}
					else if (report[2] == 0)
					{
						voicePromptOpen = false;
					}
					else if (voicePromptOpen)
					{
						VoicePrompt.AddRange(report.Skip(3).Take(report[2]));
					}
					return null;
				case 0x03: // ResetToBootloader
					InBootloader = true;
					return null;
				default:
					throw new InvalidOperationException(string.Format("Unknown device command 0x{0:x2}", report[1]));
			}
		}

		private byte[] HandleBootloaderReport(byte[] report)
		{
			var answer = new byte[ReportLength];
			answer[1] = report[1];
			uint address = BitConverter.ToUInt32(report, 2);
			int count = report[6];
			switch (report[1])
			{
				case 0x02: // QueryDevice
					answer[2] = BytesPerPacket;
					answer[3] = DeviceFamily;
					int i = 4;
					foreach (var region in Regions)
					{
						answer[i] = region.Type;
						BitConverter.GetBytes(region.Address).CopyTo(answer, i + 1);
						BitConverter.GetBytes(region.Size).CopyTo(answer, i + 5);
						i += 9;
					}
					answer[i] = 0xFF;
					return answer;
				case 0x04: // EraseDevice
					foreach (var region in Regions)
					{
						Fill(region.Data, 0xFF);
					}
					return null;
				case 0x05: // ProgramDevice: the data ends at the report's end
					for (int j = 0; j < count; j++)
					{
						ProgramByte(address, j) = report[ReportLength - count + j];
					}
					return null;
				case 0x07: // ReadProgramData: 0x00, 0x07, the address, the count, the data ending at the report's end
					Array.Copy(report, 2, answer, 2, 5);
					for (int j = 0; j < count; j++)
					{
						answer[ReportLength - count + j] = ProgramByte(address, j);
					}
					return answer;
				case 0x06: // ProgramComplete
				case 0x09: // SignFlash
					return null;
				case 0x08: // ResetToDevice
					InBootloader = false;
					return null;
				default:
					throw new InvalidOperationException(string.Format("Unknown bootloader command 0x{0:x2}", report[1]));
			}
		}

		/// <summary>
		/// The byte j bytes on from an address's first byte.
		/// </summary>
		private ref byte ProgramByte(uint address, int j)
		{
			uint at = address * BytesPerAddress + (uint)j;
			MemoryRegion region = Regions.First(r => at / BytesPerAddress >= r.Address && at / BytesPerAddress < r.Address + r.Size);
			return ref region.Data[at - region.Address * BytesPerAddress];
		}

		private static void Fill(byte[] data, byte value)
		{
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = value;
			}
		}

		/// <summary>
		/// One open handle: it gets every answer sent while it is open.
		/// </summary>
		private class ReportStream : Stream
		{
			private readonly Headset headset;
			public readonly System.Collections.Concurrent.BlockingCollection<byte[]> Reports = new System.Collections.Concurrent.BlockingCollection<byte[]>();

			public ReportStream(Headset headset)
			{
				this.headset = headset;
				lock (headset.openStreams)
				{
					headset.openStreams.Add(this);
				}
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				var report = new byte[ReportLength];
				Array.Copy(buffer, offset, report, 0, Math.Min(count, ReportLength));
				headset.Receive(report);
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				byte[] report;
				if (!Reports.TryTake(out report, TimeSpan.FromSeconds(3)))
				{
					throw new TimeoutException("The headset sent no report");
				}
				int length = Math.Min(count, report.Length);
				Array.Copy(report, 0, buffer, offset, length);
				return length;
			}

			protected override void Dispose(bool disposing)
			{
				lock (headset.openStreams)
				{
					headset.openStreams.Remove(this);
				}
				base.Dispose(disposing);
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}
	}
}
