using System;
using System.Linq;
using Common;
using DeviceLib;
using RalriVel.UsbPackets;

namespace RalriVel
{
    /// <summary>
    /// Writes a binary image to device EEPROM from address 64 upward in report-sized chunks, reads
    /// it all back and rewrites everything on mismatch.
    /// </summary>
    public static class EEPromUpdater
    {
        public class EEPromUpdateData
        {
            public UsbDevice Device { get; set; }
            public UsbPacket EEPromCommandPacket { get; set; }
            public UsbPacket EEPromWriteDataPacket { get; set; }
            public UsbPacket EEPromReadDataPacket { get; set; }
            public byte[] BinaryData { get; set; }
            public Action<float> OnProgressUpdate { get; set; }
        }

        private const int NumTimesToRetry = 3;
        /// <summary>
        /// Share of the progress range given to read-back; writing covers 0 to 0.6 and verifying
        /// covers 0.6 to 1.0.
        /// </summary>
        private const float VerificationTimePercentage = 0.4f;

        public static bool UpdateEEProm(EEPromUpdateData updateData)
        {
            UpdateProgress(0f, updateData.OnProgressUpdate);
            return UpdateEEProm_Internal(updateData, 0);
        }

        /// <summary>
        /// Recursive retry: each failed verify calls again with retryNumber plus one, so at most
        /// NumTimesToRetry full write passes run before false is returned.
        /// </summary>
        public static bool UpdateEEProm_Internal(EEPromUpdateData updateData, int retryNumber)
        {
            if (retryNumber >= NumTimesToRetry)
                return false;

            // Resets the write handle once per pass, before any command of that pass is sent.
            updateData.Device.ResetHandle(HandleType.Write);

            // set one less than full byte length so that we can use one byte as a write count (header of report)
            byte maxPacketLength = (byte)(updateData.Device.InputReportByteLength - 1);

            // perform the actual EEProm update
            UInt16 eepromAddr = 64;

            // Bytes below address 64 in BinaryData are never written or verified; the image is
            // indexed by the same address it is written to.
            while (eepromAddr < updateData.BinaryData.Length)
            {
                // Example: address 512 of a 1024-byte image gives 0.5 * 0.6 = 0.3.
                float progress = (float)eepromAddr / updateData.BinaryData.Length * (1f - VerificationTimePercentage);
                UpdateProgress(progress, updateData.OnProgressUpdate);

                // setup eeprom command
                byte msb = (byte)(eepromAddr >> 8);
                // The address is split big-endian into two command bytes; eepromAddr is 16-bit, so
                // images beyond 65535 bytes wrap it.
                byte lsb = (byte)eepromAddr;
                // The last chunk may be shorter; the command gives its length, and the rest of the
                // report is zero.
                byte chunkLength = (byte)Math.Min(maxPacketLength, updateData.BinaryData.Length - eepromAddr);
                UsbCommunicator.DoCommunication(updateData.Device, updateData.EEPromCommandPacket, msb, lsb, chunkLength);

                // write eeprom data
                byte[] data = new byte[maxPacketLength];
                Buffer.BlockCopy(updateData.BinaryData, eepromAddr, data, 0, chunkLength);
                UsbCommunicator.DoCommunication(updateData.Device, updateData.EEPromWriteDataPacket, data);

                eepromAddr += maxPacketLength;
            }

            // now verify
            if (VerifyEEProm(updateData))
                return true;
            else
                return UpdateEEProm_Internal(updateData, ++retryNumber);
        }

        /// <summary>
        /// Reads back each chunk at the same addresses as the write loop and stops at the first
        /// mismatch.
        /// </summary>
        private static bool VerifyEEProm(EEPromUpdateData updateData)
        {
            // set one less than full byte length so that we can use one byte as a write count (header of report)
            byte maxPacketLength = (byte)(updateData.Device.InputReportByteLength - 1);

            // read back the updated EEProm contents
            UInt16 eepromAddr = 64;

            while (eepromAddr < updateData.BinaryData.Length)
            {
                // Maps verification onto the last 40 percent; example: address 512 of 1024 gives
                // 0.5 * 0.4 + 0.6 = 0.8.
                float progress = (float)eepromAddr / updateData.BinaryData.Length * VerificationTimePercentage + (1f - VerificationTimePercentage);
                UpdateProgress(progress, updateData.OnProgressUpdate);

                // setup eeprom command
                byte msb = (byte)(eepromAddr >> 8);
                byte lsb = (byte)eepromAddr;

                byte[] readDataArr = UsbCommunicator.DoCommunication(updateData.Device, updateData.EEPromReadDataPacket, msb, lsb, maxPacketLength);

                // On the last chunk Take may yield fewer bytes than were read, and only that many
                // read bytes are compared.
                var expectedDataArr = updateData.BinaryData.Skip(eepromAddr).Take(maxPacketLength);
                var isSame = expectedDataArr.SequenceEqual(readDataArr.Take(expectedDataArr.Count()));

                if (!isSame)
                {
                    Logger.Error("EEPROM verify failed at address {0}", eepromAddr);
                    return false;
                }

                eepromAddr += maxPacketLength;
            }

            return true;
        }

        private static void UpdateProgress(float progress, Action<float> action)
        {
            if (action != null)
                action(progress);
        }
    }
}
