/*
 * Programs firmware into a device from Intel HEX data through a series of USB packets.
 * UpdateFirmware opens the device handles and sends the query packet to learn the device family,
 * the payload size per packet and the memory region layout. It then copies each HEX data record
 * into the region buffer that holds it and passes the regions to ProgramDevice. ProgramDevice
 * erases the device, writes each non-config region in payload-sized packets and reads back full
 * packets to verify them. Any mismatch restarts the work from the erase, for up to ten attempts.
 * Progress is reported to the optional callback as a fraction between 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using DeviceLib;
using RalriVel.UsbPackets;

namespace RalriVel
{
    public static class FirmwareUpdater
    {
        /// <summary>
        /// Inputs for one update: the target device, a packet template for each step, the raw HEX
        /// file bytes and an optional progress callback.
        /// </summary>
        public class FirmwareUpdateData
        {
            public UsbDevice Device { get; set; }
            public UsbPacket EraseDevicePacket { get; set; }
            public UsbPacket QueryDevicePacket { get; set; }
            public UsbPacket ProgramCompletePacket { get; set; }
            public UsbPacket ProgramDevicePacket { get; set; }
            public UsbPacket ReadProgramDataPacket { get; set; }
            public UsbPacket SignFlashPacket { get; set; } // used to sign firmware on devices that support it
            public byte[] BinaryData { get; set; }
            public Action<float> OnProgressUpdate { get; set; }
        }

        /// <summary>
        /// These values match byte 3 of the query response, which is cast straight to this enum;
        /// any other value makes QueryMemoryRegions throw.
        /// </summary>
        internal enum DeviceFamily
        {
            Pic18 = 1,
            Pic24 = 2,
            Pic32 = 3
        }

        /// <summary>
        /// Returns true once an attempt's read-back passes and false after ten failed attempts; an
        /// unknown device family or HEX data too large for the regions throws instead of returning
        /// false.
        /// </summary>
        public static bool UpdateFirmware(FirmwareUpdateData updateData)
        {
            int bytesPerAddress = -1;
            int bytesPerPacket = -1;

            // Each handle is opened only if it is not already open, so an earlier caller's handles
            // are reused.
            if( !updateData.Device.IsReadHandleOpened )
                updateData.Device.OpenHandle( HandleType.Read );

            if( !updateData.Device.IsWriteHandleOpened )
                updateData.Device.OpenHandle( HandleType.Write );

            UpdateProgress( 0, updateData.OnProgressUpdate );

            // The ref parameters are filled in here, and the HEX load and programming steps below
            // depend on them.
            IEnumerable<MemoryRegion> memoryRegions = QueryMemoryRegions( updateData, ref bytesPerAddress, ref bytesPerPacket );
            LoadHexDataIntoMemoryRegions( updateData, memoryRegions, bytesPerAddress );

            return ProgramDevice( updateData, memoryRegions, bytesPerAddress, bytesPerPacket );
        }

        /// <summary>
        /// In the response, byte 2 is the payload size per program packet and byte 3 the device
        /// family; from byte 4 on comes a run of 9-byte region descriptors, ended by an End-type
        /// descriptor or by the end of the response.
        /// </summary>
        private static IEnumerable<MemoryRegion> QueryMemoryRegions( FirmwareUpdateData updateData, ref int bytesPerAddress, ref int bytesPerPacket )
        {
            byte[] queryResponseData = UsbCommunicator.DoCommunication( updateData.Device, updateData.QueryDevicePacket);

            // determine number of bytes per address field
            DeviceFamily deviceFamily = (DeviceFamily)queryResponseData[3];

            switch ( deviceFamily )
            {
                case DeviceFamily.Pic18:
                case DeviceFamily.Pic32:
                    bytesPerAddress = 1;
                    break;

                case DeviceFamily.Pic24:
                    bytesPerAddress = 2;
                    break;

                default:
                    throw new Exception( string.Format( "Could not determine DeviceFamily {0}", queryResponseData[3] ) );
            }

            bytesPerPacket = queryResponseData[2];

            List<MemoryRegion> memoryRegions = new List<MemoryRegion>();

            // skip first four bytes
            for ( int i = 4; i < queryResponseData.Length; i += MemoryRegion.MemoryRegionSize )
            {
                // Descriptors start at offsets 4, 13, 22 and so on. Each region's Data buffer
                // starts filled with 0xFF, so bytes that no HEX record touches read as blank
                // during programming.
                MemoryRegion memoryRegion = new MemoryRegion( queryResponseData, i, bytesPerAddress );

                // The End descriptor itself is not added to the list.
                if ( memoryRegion.Type == MemoryRegionType.End )
                    break;

                memoryRegions.Add( memoryRegion );
            }

            return memoryRegions;
        }

        /// <summary>
        /// A data record is copied only into a region that holds its whole byte range; a record
        /// that crosses a region boundary or lies outside every region is dropped without error.
        /// </summary>
        private static void LoadHexDataIntoMemoryRegions( FirmwareUpdateData updateData, IEnumerable<MemoryRegion> memoryRegions, int bytesPerAddress )
        {
            // find total first
            uint totalSize = 0;
            // Capacity is in bytes. Size counts addresses, so on a 2-byte family a region of 0x100
            // addresses holds 0x200 bytes.
            foreach ( var memReg in memoryRegions )
                totalSize += memReg.Size * (uint)bytesPerAddress;

            HexFile hexFile = new HexFile( updateData.BinaryData );
            uint bytesCopied = 0;

            // baseAddress keeps its value across records until the next extended address record
            // replaces it: segment values are shifted left 4 bits, linear values 16 bits.
            uint baseAddress = 0;
            uint absoluteAddress = 0;

            foreach ( var record in hexFile.HexRecordList )
            {
                switch ( record.RecordType )
                {
                    case HexRecordType.ExtendedSegmentAddressRecord:
                        baseAddress = record.ExtendedSegmentAddress << 4;
                        break;

                    case HexRecordType.ExtendedLinearAddressRecord:
                        baseAddress = record.ExtendedLinearAddress << 16;
                        break;

                    // Every record type without its own case arrives here and is handled as a data
                    // record.
                    default: // data record
                        absoluteAddress = baseAddress + record.Address;

                        foreach ( var memoryRegion in memoryRegions )
                        {
                            // Hex addresses count bytes, so on 2-byte-per-address families a region
                            // starts at twice its address and covers twice its address count.
                            if ( absoluteAddress >= memoryRegion.Address * bytesPerAddress && ( absoluteAddress + record.Data.Length - 1 ) < ( ( memoryRegion.Address + memoryRegion.Size ) * bytesPerAddress ) )
                            {
                                // Example on a 2-byte family: a region with Address 0x400 and Size
                                // 0x100 covers bytes 0x800 to 0x9FF, so a 16-byte record at 0x810
                                // lands at Data offset 0x10.
                                Array.Copy( record.Data, 0, memoryRegion.Data, absoluteAddress - memoryRegion.Address * bytesPerAddress, record.Data.Length );

                                bytesCopied += (uint)record.Data.Length;
                            }
                        }

                        break;

                    case HexRecordType.EndOfFileRecord:
                        // do nothing
                        break;
                }

                // The check runs after every record, so loading stops as soon as the running byte
                // count passes the total capacity.
                if ( bytesCopied > totalSize )
                    throw new Exception( "Data size is too large for total memory region size." );
            }
        }

        /// <summary>
        /// Region addresses and absoluteAddress count address units, while relativeAddress indexes
        /// bytes of the region's Data, which advance bytesPerAddress times faster.
        /// </summary>
        private static bool ProgramDevice( FirmwareUpdateData updateData, IEnumerable<MemoryRegion> memoryRegions, int bytesPerAddress, int bytesPerPacket )
        {
            // The packet object is changed in place: attempts after the first use a 20 ms
            // post-write delay, and that delay stays on the packet after this method returns.
            updateData.ProgramDevicePacket.DelayTime = TimeSpan.FromMilliseconds(10);
            for ( int retryCount = 0; retryCount < 10; retryCount++ )
            {
                if ( retryCount > 0 )
                    updateData.ProgramDevicePacket.DelayTime = TimeSpan.FromMilliseconds(20);

                bool verifySuccess = true;
                UsbCommunicator.DoCommunication( updateData.Device, updateData.EraseDevicePacket );
                UsbCommunicator.DoCommunication( updateData.Device, updateData.QueryDevicePacket );

                // find total first
                uint totalSize = 0;
                // Sizes are summed in addresses, not bytes, to match the address-based progress
                // computed per packet below.
                foreach ( var memReg in memoryRegions )
                    totalSize += memReg.Type == MemoryRegionType.Config ? 0 : memReg.Size; // don't include Config type in progress bar

                // then program and send in chunks based on size allowed in packet
                float baseProgress = 0f;

                foreach ( var memoryRegion in memoryRegions )
                {
                    // skip config regions
                    if ( memoryRegion.Type == MemoryRegionType.Config )
                        continue;

                    uint absoluteAddress = memoryRegion.Address;
                    uint relativeAddress = 0;
                    // The payload buffer; each packet's bytes fill its last bytesPerPacket
                    // positions, so bytesPerPacket must not exceed this length.
                    byte[] data = new byte[updateData.Device.InputReportByteLength - 7];

                    // Stays true while every byte is 0xFF, or on 2-byte families a second byte at
                    // an odd address; a packet that stays blank is not sent.
                    bool packetEmpty = true;

                    // Set once a blank packet is skipped, so that ProgramComplete, and SignFlash
                    // where supported, goes out right before the next non-blank packet.
                    bool needProgramCompletePacket = false;
                    // Tracks which byte of the current address is being filled, from 1 to
                    // bytesPerAddress; the address advances only after the last one.
                    int bytesPerAddressCount = 1;

                    float startOfMemoryRegionProgress = baseProgress;
                    float memoryRegionProgressSpan = memoryRegion.Size / (float)totalSize;

                    while ( absoluteAddress < memoryRegion.Address + memoryRegion.Size )
                    {
                        // Taken before the inner loop, so addr holds the packet's start address
                        // even though absoluteAddress moves on while the packet fills;
                        // BitConverter uses the machine's byte order.
                        byte[] addr = BitConverter.GetBytes( absoluteAddress );
                        int numDataBytes = 0;

                        // On a 2-byte family a 58-byte packet spans 29 addresses, one address per
                        // two bytes.
                        for ( int i = 0; i < bytesPerPacket; ++i, ++numDataBytes )
                        {
                            byte val = memoryRegion.Data[relativeAddress++];
                            data[i + data.Length - bytesPerPacket] = val;

                            if ( val != byte.MaxValue )
                            {
                                if ( bytesPerAddress == 2 )
                                {
                                    if ( absoluteAddress % 2 != 0 )
                                    {
                                        if ( bytesPerAddressCount == 2 )
                                            data[i + data.Length - bytesPerPacket] = 0; // upper byte of 16-bit instruction is fixed at 0
                                        else
                                            packetEmpty = false;
                                    }
                                    else
                                        packetEmpty = false;
                                }
                                else
                                    packetEmpty = false;
                            }

                            if ( bytesPerAddressCount == bytesPerAddress )
                            {
                                absoluteAddress++;
                                bytesPerAddressCount = 1;
                            }
                            else
                                bytesPerAddressCount++;

                            // The region ended partway through the packet. numDataBytes is bumped
                            // because the break skips the loop's own increment, then the written
                            // bytes are moved to the end of data and the rest is zeroed.
                            if ( absoluteAddress >= memoryRegion.Address + memoryRegion.Size )
                            {
                                numDataBytes++;

                                // The copy runs from the last position backwards, so each source
                                // byte is read before its slot is overwritten. Example with length
                                // 58, packet size 58 and 10 bytes: bytes 0 to 9 move to 48 to 57,
                                // and 0 to 47 become 0.
                                for ( byte j = 0; j < data.Length; ++j )
                                {
                                    if ( j < numDataBytes )
                                        data[data.Length - j - 1] = data[numDataBytes + ( data.Length - bytesPerPacket ) - j - 1];
                                    else
                                        data[data.Length - j - 1] = 0;
                                }

                                break;
                            }
                        }

                        byte numData = (byte)numDataBytes;

                        if ( packetEmpty )
                        {
                            needProgramCompletePacket = true;
                        }
                        else
                        {
                            if ( needProgramCompletePacket )
                            {
                                // Sent once for each gap of skipped blank packets, just before the
                                // first non-blank packet after the gap.
                                UsbCommunicator.DoCommunication( updateData.Device, updateData.ProgramCompletePacket );

                                if ( DeviceSupportsSignFlash( updateData.Device ) )
                                    UsbCommunicator.DoCommunication( updateData.Device, updateData.SignFlashPacket );

                                needProgramCompletePacket = false;
                            }

                            UsbCommunicator.DoCommunication( updateData.Device, updateData.ProgramDevicePacket, addr, numData, data );

                            // Only full 58-byte packets are read back; a shorter final packet of a
                            // region is written without a check.
                            if ( numData == 0x3a ) // 0x3a is largest data packet we can send to bootloader
                            {
                                // read it back to verify match
                                byte[] readData = UsbCommunicator.DoCommunication( updateData.Device, updateData.ReadProgramDataPacket, addr, numData );

                                // The read-back must equal, byte for byte, 0x00 and 0x07, then the
                                // four address bytes, the count and the whole payload buffer,
                                // zero-padded positions included.
                                List<byte> expectedData = new List<byte>()
                                {
                                    0x00,
                                    0x07
                                };

                                expectedData.AddRange( addr );
                                expectedData.Add( numData );
                                expectedData.AddRange( data );

                                var match = expectedData.SequenceEqual( readData );
                                if ( !match )
                                {
                                    Logger.Error( "Attempt {0}: Firmware verification failed at address {1}", retryCount, absoluteAddress );

                                    // print out mismatch byte here
                                    for ( int i = 0; i < expectedData.Count(); ++i )
                                    {
                                        if(expectedData.ElementAt(i) != readData.ElementAt( i ))
                                            Logger.Error( "Byte[{0}]: expected {1} received {2}", i, expectedData.ElementAt(i), readData.ElementAt( i ) );
                                    }

                                    verifySuccess = false;

                                    // Leaves only this region's packet loop; ProgramComplete below
                                    // is still sent before the region loop stops and the attempt
                                    // is retried.
                                    break;
                                }
                            }
                        }

                        // Reset for the next packet, while needProgramCompletePacket carries over.
                        packetEmpty = true;

                        // update progress
                        float regionProgress = (float)( absoluteAddress - memoryRegion.Address ) / memoryRegion.Size;
                        // Example: regions of 0x1000 and 0x3000 addresses give the second a span
                        // of 0.75 starting at 0.25, so halfway through it reports 0.625.
                        baseProgress = startOfMemoryRegionProgress + regionProgress * memoryRegionProgressSpan;
                        UpdateProgress( baseProgress, updateData.OnProgressUpdate );
                    }

                    // Sent after every region, whether its last packet was blank or verification
                    // failed.
                    UsbCommunicator.DoCommunication( updateData.Device, updateData.ProgramCompletePacket );

                    if ( DeviceSupportsSignFlash( updateData.Device ) )
                        UsbCommunicator.DoCommunication( updateData.Device, updateData.SignFlashPacket );

                    if ( !verifySuccess )
                        break;
                }

                if ( verifySuccess )
                {
                    Logger.Info("Attempt {0}: Firmware verification succeeded", retryCount);
                    return true;
                }

                // Waits one second before the next attempt erases and rewrites everything.
                System.Threading.Thread.Sleep( TimeSpan.FromSeconds( 1 ) );
            }

            return false;
        }

        private static void UpdateProgress( float progress, Action<float> action )
        {
            if ( action != null )
                action( progress );
        }

        /// <summary>
        /// SignFlashPacket is sent only to these two product IDs; other devices never receive it.
        /// </summary>
        private static bool DeviceSupportsSignFlash(UsbDevice device)
        {
            switch (device.ProductID)
            {
                case 0x2122:
                case 0x2125:
                    return true;

                default:
                    return false;
            }
        }
    }
}
