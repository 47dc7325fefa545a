using System;

namespace RalriVel
{
    /// <summary>
    /// One 9-byte region descriptor from the query response: type byte, then little-endian 32-bit
    /// address and size. Data holds bytesPerAddress bytes for each address.
    /// </summary>
    class MemoryRegion
    {
        public const int MemoryRegionSize = 9;

        public MemoryRegionType Type { get; private set; }
        public UInt32 Address { get; private set; }
        public UInt32 Size { get; private set; }
        public byte[] Data { get; private set; }

        public MemoryRegion(byte[] packet, int offset, int bytesPerAddress)
        {
            Type = (MemoryRegionType)packet[offset];

            Address = BitConverter.ToUInt32(packet, offset + 1);
            Size = BitConverter.ToUInt32(packet, offset + 5);
            Data = new byte[Size * bytesPerAddress];

            for (int i = 0; i < Data.Length; ++i)
            {
                // Filled with 0xFF so unprogrammed bytes look erased and whole blank packets are
                // skipped.
                Data[i] = byte.MaxValue;
            }
        }
    }
}
