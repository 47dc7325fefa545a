/*
 * Writes a block of bytes into device EEPROM at a given start address, reads it back to confirm
 * it, and sends a preset-change packet carrying a number and a type. For each chunk,
 * OverwritePreset sends a command packet with the address and length and then a data packet. It
 * then reads the whole range back and repeats everything, up to three times, until the data
 * matches.
 */
using System;
using System.Linq;
using Common;
using DeviceLib;
using RalriVel.UsbPackets;

namespace RalriVel
{
    public static class PresetOverwriter
    {
        /// <summary>
        /// Only the low 16 bits of StartEEPromAddress reach the device, because the address is
        /// split into two bytes.
        /// </summary>
        public class PresetOverwriteData
        {
            public UsbDevice Device { get; set; }
            public UsbPacket EEPromCommandPacket { get; set; }
            public UsbPacket EEPromWriteDataPacket { get; set; }
            public UsbPacket EEPromReadDataPacket { get; set; }
            public byte[] BinaryData { get; set; }
            public int StartEEPromAddress { get; set; }
        }

        public class PresetChangeData
        {
            public UsbDevice Device { get; set; }
            public UsbPacket ChangePresetPacket { get; set; }
            public int PresetNumber { set; get; }
            public PresetType PresetType { set; get; }
        }

        /// <summary>
        /// Returns true on the first attempt whose read-back matches and false after three
        /// mismatching attempts; empty BinaryData returns true without any traffic.
        /// </summary>
        public static bool OverwritePreset(PresetOverwriteData overwriteData)
        {
            // set one less than full byte length so that we can use one byte as a write count (header of report)
            byte maxPacketLength = (byte)(overwriteData.Device.InputReportByteLength - 1);

            // The write handle is reset once, before all attempts, while the read handle is reset
            // before each read-back.
            overwriteData.Device.ResetHandle(HandleType.Write);

            const int MaxAttempts = 3;
            for (int NumAttempts = 0; NumAttempts < MaxAttempts; ++NumAttempts)
            {
                // perform the actual EEProm update
                int bytesWritten = 0;

                while (bytesWritten < overwriteData.BinaryData.Length)
                {
                    int eepromAddr = overwriteData.StartEEPromAddress + bytesWritten;

                    // setup eeprom command
                    byte msb = (byte)(eepromAddr >> 8);
                    byte lsb = (byte)eepromAddr;
                    // The last chunk may be shorter; the command gives its length, and the rest of
                    // the report is zero.
                    byte chunkLength = (byte)Math.Min(maxPacketLength, overwriteData.BinaryData.Length - bytesWritten);
                    // With a 65-byte report, chunks are 64 bytes: 100 bytes starting at 0x200 go
                    // out as 64 bytes at 0x200 and then 36 bytes at 0x240.
                    UsbCommunicator.DoCommunication(overwriteData.Device, overwriteData.EEPromCommandPacket, msb, lsb, chunkLength);

                    // write eeprom data
                    byte[] data = new byte[maxPacketLength];
                    Buffer.BlockCopy(overwriteData.BinaryData, bytesWritten, data, 0, chunkLength);

                    UsbCommunicator.DoCommunication(overwriteData.Device, overwriteData.EEPromWriteDataPacket, data);

                    // Stepping by the full chunk size ends the loop after a short final chunk.
                    bytesWritten += maxPacketLength;
                }

                overwriteData.Device.ResetHandle(HandleType.Read);

                // now verify
                bool bSuccess = true;
                int bytesRead = 0;
                while (bytesRead < overwriteData.BinaryData.Length)
                {
                    int eepromAddr = overwriteData.StartEEPromAddress + bytesRead;
                    byte msb = (byte)(eepromAddr >> 8);
                    byte lsb = (byte)eepromAddr;

                    // Every read asks for a full chunk, even at the end.
                    byte[] readDataArr = UsbCommunicator.DoCommunication(overwriteData.Device, overwriteData.EEPromReadDataPacket, msb, lsb, maxPacketLength);

                    // A short final chunk makes Take yield fewer bytes than read, and only that
                    // many read bytes are compared.
                    var expectedDataArr = overwriteData.BinaryData.Skip(bytesRead).Take(maxPacketLength);
                    var isSame = expectedDataArr.SequenceEqual(readDataArr.Take(expectedDataArr.Count()));
                    // One mismatching chunk ends the read-back, and the next attempt rewrites the
                    // whole block.
                    if (!isSame)
                    {
                        bSuccess = false;
                        Logger.Error("Preset verify failed at address {0}", eepromAddr);

                        break;
                    }

                    bytesRead += maxPacketLength;
                }

                if (bSuccess)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever no exception is thrown, since any response is not checked.
        /// PresetNumber is cut to its low byte; Chat sends 0 and any other type sends 1.
        /// </summary>
        public static bool ChangePreset(PresetChangeData changePresetData)
        {
            changePresetData.Device.ResetHandle(HandleType.Write);

            UsbCommunicator.DoCommunication(
                changePresetData.Device, 
                changePresetData.ChangePresetPacket, 
                (byte)changePresetData.PresetNumber, 
                changePresetData.PresetType == PresetType.Chat ? (byte)0 : (byte)1);

            return true;
        }
    }
}
