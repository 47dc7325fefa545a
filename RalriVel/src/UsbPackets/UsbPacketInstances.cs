/*
 * Builds, for one USB product ID, a table from UsbPacketIdentifier to a UsbPacket. Each UsbPacket
 * lists the command bytes to place at given offsets and the response byte ranges to read.
 * GetPacketsForDevice always starts from the same base set of packets, then hands the dictionary
 * to a family helper that adds, removes or patches entries in place, so each helper depends on the
 * base entries already being present. Every call creates new packet objects, so changes a helper
 * or caller makes to one result never reach the result of another call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriVel.UsbPackets
{
    /// <summary>
    /// Static factory that keeps no state between calls, so results for different product IDs never
    /// share objects.
    /// </summary>
    public static class UsbPacketInstances
    {
        // mark that we want to use the value passed in by the user
        // we do this just for readability to know what a value is
        public const int UserSuppliedCommandValue = -1;

        /// <summary>
        /// A new Version is built on each read. It is compared with Environment.OSVersion.Version
        /// component by component, so 6.3.9600 passes and 6.1.7601 does not.
        /// </summary>
        private static Version Windows8Version { get { return new Version(6, 2, 9200, 0); } }
        /// <summary>
        /// Returns a fresh dictionary holding the base packets plus any family changes chosen by
        /// productID. The three family lists do not overlap, so at most one helper runs. An ID in
        /// none of them, such as 0x1234, gets just the 14 base packets, without ChangePreset,
        /// EditCram or PowerUp.
        /// </summary>
        public static Dictionary<UsbPacketIdentifier, UsbPacket> GetPacketsForDevice(int productID)
        {
            // the packets that we'll return at the end or modify if needed
            Dictionary<UsbPacketIdentifier, UsbPacket> packets = new Dictionary<UsbPacketIdentifier, UsbPacket>();
            // apparently most packets configured like this can use a delay of 10ms
            TimeSpan defaultProgramDeviceDelay = TimeSpan.FromMilliseconds(10);


            // Fixed bytes are 0x0b at offset 1 and 0x11 at offset 2. The reply value is 3 bytes
            // from offset 0x1D (29), that is bytes 29 to 31; the iSeries and z300 helpers later
            // move this start.
            var commandValues1 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x0b},
                
                new UsbPacket_Command.CommandValue { Offset = 2, Value = 0x11},
            };
            var command1 = new UsbPacket_Command { CommandValues = commandValues1 };
            var responseValues1 = new List<UsbPacket_Response.ResponseValue>
            {
                new UsbPacket_Response.ResponseValue { NumBytes = 3, Offset = 0x1D },
            };
            var response1 = new UsbPacket_Response { ResponseValues = responseValues1 };
            var getFirmwareVersion = new UsbPacket(UsbPacketIdentifier.GetFirmwareVersion) { Command = command1, Response = response1 };
            // Stored under its own Identifier through the indexer, so assigning the same key again
            // replaces the entry instead of throwing as Add would.
            packets[getFirmwareVersion.Identifier] = getFirmwareVersion;


            // Only the byte at offset 1 is set. The response list is empty rather than null, so
            // enumerating ResponseValues yields nothing to read instead of throwing.
            var commandValues2 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x03 },
            };
            var command2 = new UsbPacket_Command { CommandValues = commandValues2 };
            var responseValues2 = new List<UsbPacket_Response.ResponseValue>();
            var response2 = new UsbPacket_Response { ResponseValues = responseValues2 };
            var resetToBootloader = new UsbPacket(UsbPacketIdentifier.ResetToBootloader) { Command = command2, Response = response2 };
            packets[resetToBootloader.Identifier] = resetToBootloader;


            // Reads a 65-byte block from the very start of the reply.
            var commandValues3 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x02 },
            };
            var command3 = new UsbPacket_Command { CommandValues = commandValues3 };
            var responseValues3 = new List<UsbPacket_Response.ResponseValue>
            {
                new UsbPacket_Response.ResponseValue { NumBytes = 65, Offset = 0 },
            };
            var response3 = new UsbPacket_Response { ResponseValues = responseValues3 };
            var queryDevice = new UsbPacket(UsbPacketIdentifier.QueryDevice) { Command = command3, Response = response3 };
            packets[queryDevice.Identifier] = queryDevice;


            // Fixed byte 0x08 at offset 1, with nothing read back.
            var commandValues4 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x08 },
            };
            var command4 = new UsbPacket_Command { CommandValues = commandValues4 };
            var responseValues4 = new List<UsbPacket_Response.ResponseValue>();
            var response4 = new UsbPacket_Response { ResponseValues = responseValues4 };
            var resetToDevice = new UsbPacket(UsbPacketIdentifier.ResetToDevice) { Command = command4, Response = response4 };
            packets[resetToDevice.Identifier] = resetToDevice;


            // Fixed byte 0x05 at offset 1 with caller-filled bytes at 2, 6 and 7; offsets 3 to 5
            // get no entry. Offset 1 alone does not tell packets apart: ReadEEPromData also uses
            // 0x05, and 0x04, 0x06 and 0x07 each appear twice as well, so the packets differ by
            // which other offsets they fill.
            var commandValues5 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x05 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 6, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 7, Value = UserSuppliedCommandValue },
            };
            var command5 = new UsbPacket_Command { CommandValues = commandValues5 };
            var responseValues5 = new List<UsbPacket_Response.ResponseValue>();
            var response5 = new UsbPacket_Response { ResponseValues = responseValues5 };
            // One of the three packets given the shared 10 ms DelayTime.
            var programDevice = new UsbPacket(UsbPacketIdentifier.ProgramDevice) { DelayTime = defaultProgramDeviceDelay, Command = command5, Response = response5 };
            packets[programDevice.Identifier] = programDevice;


            // Fixed byte 0x09 at offset 1, with an empty response.
            var commandValues6 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x09 },
            };
            var command6 = new UsbPacket_Command { CommandValues = commandValues6 };
            var responseValues6 = new List<UsbPacket_Response.ResponseValue>();
            var response6 = new UsbPacket_Response { ResponseValues = responseValues6 };
            var signFlash = new UsbPacket(UsbPacketIdentifier.SignFlash) { Command = command6, Response = response6 };
            packets[signFlash.Identifier] = signFlash;


            // Fixed byte 0x06, the same as ProgramIsdData, which adds caller-filled bytes at 2 and
            // 3.
            var commandValues7 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x06 },
            };
            var command7 = new UsbPacket_Command { CommandValues = commandValues7 };
            var responseValues7 = new List<UsbPacket_Response.ResponseValue>();
            var response7 = new UsbPacket_Response { ResponseValues = responseValues7 };
            var programComplete = new UsbPacket(UsbPacketIdentifier.ProgramComplete) { Command = command7, Response = response7 };
            packets[programComplete.Identifier] = programComplete;


            // Fixed byte 0x07 with caller-filled bytes at 2 and 6. It reads back the same 65-byte
            // block from offset 0 as QueryDevice.
            var commandValues8 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x07 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 6, Value = UserSuppliedCommandValue },
            };
            var command8 = new UsbPacket_Command { CommandValues = commandValues8 };
            var responseValues8 = new List<UsbPacket_Response.ResponseValue>
            {
                new UsbPacket_Response.ResponseValue { NumBytes = 65, Offset = 0 },
            };
            var response8 = new UsbPacket_Response { ResponseValues = responseValues8 };
            var readProgramData = new UsbPacket(UsbPacketIdentifier.ReadProgramData) { Command = command8, Response = response8 };
            packets[readProgramData.Identifier] = readProgramData;


            // Fixed byte 0x04, the same as WriteEEPromCommand. That packet differs by adding
            // caller bytes at 2 to 4 and a delay.
            var commandValues9 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x04 },
            };
            var command9 = new UsbPacket_Command { CommandValues= commandValues9 };
            var responseValues9 = new List<UsbPacket_Response.ResponseValue>();
            var response9 = new UsbPacket_Response { ResponseValues = responseValues9 };
            var eraseDevice = new UsbPacket(UsbPacketIdentifier.EraseDevice) { Command = command9, Response = response9 };
            packets[eraseDevice.Identifier] = eraseDevice;


            var commandValues10 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x04 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 4, Value = UserSuppliedCommandValue },
            };
            var command10 = new UsbPacket_Command { CommandValues = commandValues10 };
            var responseValues10 = new List<UsbPacket_Response.ResponseValue>();
            var response10 = new UsbPacket_Response { ResponseValues = responseValues10 };
            var writeEEPromCommand = new UsbPacket(UsbPacketIdentifier.WriteEEPromCommand) { DelayTime = defaultProgramDeviceDelay, Command = command10, Response = response10 };
            packets[writeEEPromCommand.Identifier] = writeEEPromCommand;


            // The only packet with no fixed byte at all: even offset 1 comes from the caller.
            var commandValues11 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = UserSuppliedCommandValue },
            };
            var command11 = new UsbPacket_Command { CommandValues = commandValues11 };
            var responseValues11 = new List<UsbPacket_Response.ResponseValue>();
            var response11 = new UsbPacket_Response { ResponseValues = responseValues11 };
            var writeEEPromData = new UsbPacket(UsbPacketIdentifier.WriteEEPromData) { DelayTime = defaultProgramDeviceDelay, Command = command11, Response = response11 };
            packets[writeEEPromData.Identifier] = writeEEPromData;


            // Fixed byte 0x05 plus caller bytes at 2 to 4. It reads 64 bytes from offset 1, that
            // is bytes 1 to 64, skipping the byte 0 that QueryDevice and ReadProgramData include.
            var commandValues12 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x05 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 4, Value = UserSuppliedCommandValue },
            };
            var command12 = new UsbPacket_Command { CommandValues = commandValues12 };
            var responseValues12 = new List<UsbPacket_Response.ResponseValue>
            {
                new UsbPacket_Response.ResponseValue { NumBytes = 64, Offset = 1 },
            };
            var response12 = new UsbPacket_Response { ResponseValues = responseValues12 };
            var readEEPromData = new UsbPacket(UsbPacketIdentifier.ReadEEPromData) { Command = command12, Response = response12 };
            packets[readEEPromData.Identifier] = readEEPromData;


            var commandValues13 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x06 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = UserSuppliedCommandValue },
            };
            var command13 = new UsbPacket_Command { CommandValues = commandValues13 };
            var responseValues13 = new List<UsbPacket_Response.ResponseValue>();
            var response13 = new UsbPacket_Response { ResponseValues = responseValues13 };
            // A 3 ms delay, shorter than the shared 10 ms. The PX51 helper may reset it to zero,
            // and the iSeries helper removes the packet altogether.
            var programIsdData = new UsbPacket(UsbPacketIdentifier.ProgramIsdData) { DelayTime = TimeSpan.FromMilliseconds(3), Command = command13, Response = response13 };
            packets[programIsdData.Identifier] = programIsdData;


            // Fixed byte 0x26 at offset 1, with no reply values.
            var commandValues14 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x26 },
            };
            var command14 = new UsbPacket_Command { CommandValues = commandValues14 };
            var responseValues14 = new List<UsbPacket_Response.ResponseValue>();
            var response14 = new UsbPacket_Response { ResponseValues = responseValues14 };
            var resetUnit = new UsbPacket(UsbPacketIdentifier.ResetUnit) { Command = command14, Response = response14 };
            packets[resetUnit.Identifier] = resetUnit;


            // Runs after every base packet exists, since the helper looks up ProgramIsdData by
            // key. Six IDs select the PX51 family.
            switch (productID)
            {
                case 0x1978:
                case 0x2005:
                case 0x1979:
                case 0x2006:
                case 0x2113:
                case 0x2114:
                    HandleSpecificPackets_PX51Series(packets);
                    break;

                default:
                    break;
            }



            // The iSeries and z300 lists are rebuilt on each call and searched with List.Contains,
            // a linear scan over 12 and 2 entries.
            var productIDs_iSeries = new List<int>
            {
                0x210E, 0x210D, 0x210B, 0x210A,
                0x2106, 0x2105, 0x2102, 0x2101,
                0x211D, 0x211C, 0x2119, 0x2118,
            };
            if (productIDs_iSeries.Contains(productID))
            {
                HandleSpecificPackets_iSeries(packets);
            }


            var productIDs_z300 = new List<int>()
            {
                0x2112, 0x2111
            };
            // z300 gets only the firmware-version patch and, unlike iSeries, keeps ProgramIsdData.
            if (productIDs_z300.Contains(productID))
            {
                HandleSpecificPackets_z300(packets);
            }



            // Returns the same dictionary the helpers changed in place.
            return packets;
        }




        /// <summary>
        /// Adds ChangePreset and EditCram, which only these models get.
        /// </summary>
        private static void HandleSpecificPackets_PX51Series(Dictionary<UsbPacketIdentifier, UsbPacket> packets)
        {
            // ChangePreset has fixed byte 0x0c with caller bytes at 2 and 3, and no reply values.
            var commandValues1 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x0c },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = UserSuppliedCommandValue },
            };
            var command1 = new UsbPacket_Command { CommandValues = commandValues1 };
            var responseValues1 = new List<UsbPacket_Response.ResponseValue>();
            var response1 = new UsbPacket_Response { ResponseValues = responseValues1 };
            var changePreset = new UsbPacket(UsbPacketIdentifier.ChangePreset) { Command = command1, Response = response1 };
            packets[changePreset.Identifier] = changePreset;


            // EditCram has fixed byte 0x07, as ReadProgramData does, with four caller bytes at 2
            // to 5 and no reply.
            var commandValues2 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x07 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 4, Value = UserSuppliedCommandValue },
                new UsbPacket_Command.CommandValue { Offset = 5, Value = UserSuppliedCommandValue },
            };
            var command2 = new UsbPacket_Command { CommandValues = commandValues2 };
            var responseValues2 = new List<UsbPacket_Response.ResponseValue>();
            var response2 = new UsbPacket_Response { ResponseValues = responseValues2 };
            var editCram = new UsbPacket(UsbPacketIdentifier.EditCram) { Command = command2, Response = response2 };
            packets[editCram.Identifier] = editCram;


            // On Windows NT-family systems at version 6.2.9200 or later, the 3 ms ProgramIsdData
            // delay is cleared. On older Windows or other platforms it stays at 3 ms.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Environment.OSVersion.Version >= Windows8Version)
            {
                // The indexer throws KeyNotFoundException for an absent key. The key is present
                // here because the base set added it and the iSeries removal never runs for these
                // IDs. The packet object is changed directly, so the stored entry carries the zero
                // delay.
                var programIsdDataPacket = packets[UsbPacketIdentifier.ProgramIsdData];
                programIsdDataPacket.DelayTime = TimeSpan.Zero;
            }
        }


        /// <summary>
        /// iSeries devices lose ProgramIsdData, have GetFirmwareVersion read from offset 3, and
        /// gain PowerUp.
        /// </summary>
        private static void HandleSpecificPackets_iSeries(Dictionary<UsbPacketIdentifier, UsbPacket> packets)
        {
            // the ISD is already powered up so attempting to program this packet will end up with a bad return
            packets.Remove(UsbPacketIdentifier.ProgramIsdData);


            // the response byte offset on the getFirmwareVersion changes from 29 to 3
            var getFirmwareVersion = packets[UsbPacketIdentifier.GetFirmwareVersion];
            // ElementAt(0) relies on the single base ResponseValue existing. Because ResponseValue
            // is a class, setting its properties changes the object inside the stored packet. The
            // new range is bytes 3 to 5, and NumBytes stays 3.
            getFirmwareVersion.Response.ResponseValues.ElementAt(0).Offset = 3;
            getFirmwareVersion.Response.ResponseValues.ElementAt(0).NumBytes = 3;


            // PowerUp sends three fixed bytes (0x92, 0x03, 0x01) with no caller slots, and only
            // iSeries IDs receive it.
            var commandValues2 = new List<UsbPacket_Command.CommandValue>
            {
                new UsbPacket_Command.CommandValue { Offset = 1, Value = 0x92 },
                new UsbPacket_Command.CommandValue { Offset = 2, Value = 0x03 },
                new UsbPacket_Command.CommandValue { Offset = 3, Value = 0x01 },
            };
            var command2 = new UsbPacket_Command { CommandValues = commandValues2 };
            var responseValues2 = new List<UsbPacket_Response.ResponseValue>();
            var response2 = new UsbPacket_Response { ResponseValues = responseValues2 };
            var powerUp = new UsbPacket(UsbPacketIdentifier.PowerUp) { Command = command2, Response = response2 };
            packets[powerUp.Identifier] = powerUp;
        }




        /// <summary>
        /// Applies the same firmware-version patch as iSeries, so the reply is read from bytes 3 to
        /// 5 instead of 29 to 31.
        /// </summary>
        private static void HandleSpecificPackets_z300(Dictionary<UsbPacketIdentifier, UsbPacket> packets)
        {
            // the response byte offset on the getFirmwareVersion changes from 29 to 3
            var getFirmwareVersion = packets[UsbPacketIdentifier.GetFirmwareVersion];
            getFirmwareVersion.Response.ResponseValues.ElementAt(0).Offset = 3;
            getFirmwareVersion.Response.ResponseValues.ElementAt(0).NumBytes = 3;
        }





    }
}
