/*
 * Parses one Intel HEX text line into a record, checking the leading colon, the record type and
 * the two's-complement checksum, and exposes the fields read-only. Create is the only way to build
 * an instance. The extended address properties are set only for the two extended-address record
 * types and stay zero otherwise. The == operator compares contents field by field, data bytes
 * included.
 */
using System;

namespace RalriVel
{
	internal class HexRecord
	{
		public UInt32 Address { get; private set; }
		public byte RecordLength { get; private set; }
		public HexRecordType RecordType { get; private set; }
		public byte Checksum { get; private set; }
		public byte[] Data { get; private set; }

		public UInt32 ExtendedLinearAddress { get; private set; }
		public UInt32 ExtendedSegmentAddress { get; private set; }

		private HexRecord() { }
		public static HexRecord Create(String line)
		{
			var record = new HexRecord();

			if (line[0] != ':')
				throw new Exception("Missing colon preamble");

			// The line uses a fixed layout: the colon at index 0, then the length at 1–2, the
			// address at 3–6, the type at 7–8 and the data from 9, each byte written as two hex
			// digits.
			record.Address = Convert.ToUInt32(line.Substring(3, 4), 16);
			record.RecordLength = Convert.ToByte(line.Substring(1, 2), 16);
			var recordType = Convert.ToByte(line.Substring(7, 2), 16);
			if (Enum.IsDefined(typeof(HexRecordType), (int)recordType))
				record.RecordType = (HexRecordType)recordType;
			else
				throw new Exception(string.Format("Invalid hex record type: {0}", recordType));

			// The checksum follows the data, so with RecordLength 2 it starts at 9 + 4 = 13.
			record.Checksum = Convert.ToByte(line.Substring(9 + (record.RecordLength * 2), 2), 16);

			// A line of 2n+11 characters yields n+4 bytes: the length, two address bytes, the type
			// and the data, leaving out the checksum.
			var bytes = new byte[(line.Length - 3) / 2];
			for (int i = 0; i < (line.Length - 3) / 2; i++)
				bytes[i] = Convert.ToByte(line.Substring(1 + (i * 2), 2), 16);

			byte checksum = 0;
			foreach (var b in bytes)
				checksum += b;
			// The sum wraps within a byte and is then negated by two's complement, so a sum of
			// 0x1F2 keeps 0xF2 and gives 0x0E.
			checksum = (byte)(~checksum + 1);
			if (record.Checksum != checksum)
				throw new Exception("Missing  or invalid checksum");

			record.Data = new byte[record.RecordLength];
			// Skips the length, address and type bytes.
			Array.Copy(bytes, 4, record.Data, 0, bytes.Length - 4);

			switch (record.RecordType)
			{
			case HexRecordType.ExtendedSegmentAddressRecord:
				// Reads the first two data bytes as one 16-bit value.
				record.ExtendedSegmentAddress = Convert.ToUInt32(line.Substring(9, 4), 16); 
				break;
			case HexRecordType.ExtendedLinearAddressRecord: 
				record.ExtendedLinearAddress = Convert.ToUInt32(line.Substring(9, 4), 16);
				break;
			}

			return record;
		}

		public static bool operator !=(HexRecord a, HexRecord b)
		{
			return !(a == b);
		}
		public static bool operator ==(HexRecord a, HexRecord b)
		{
			// Also returns true when both are null.
			if (ReferenceEquals(a, b))
				return true;

			if ((object)a == null || (object)b == null)
				return false;

			if (a.Data.Length != b.Data.Length)
				return false;
			for (var i = 0; i < a.Data.Length; i++)
			{
				if (a.Data[i] != b.Data[i])
					return false;
			}

			return a.Checksum == b.Checksum && a.Address == b.Address &&
				a.RecordLength == b.RecordLength && a.RecordType == b.RecordType &&
				a.ExtendedLinearAddress == b.ExtendedLinearAddress &&
				a.ExtendedSegmentAddress == b.ExtendedSegmentAddress;
		}

		public override bool Equals(object obj)
		{
			return base.Equals(obj);
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
