/*
 * Streams a voice-prompt image to a device by sending ProgramIsdDataPacket repeatedly through
 * UsbCommunicator.DoCommunication in a fixed order. The order is a 0xff-length call with no data,
 * a 32-byte start row, 4518 chunks of 29 bytes, an 18-byte stop row, and a final zero-length call.
 * One running offset walks BinaryData and consumes exactly 32 + 4518 × 29 + 18 = 131072 bytes.
 * Shorter data throws IndexOutOfRangeException partway through, and bytes past 131072 are never
 * sent. Progress goes to an optional callback.
 */
using DeviceLib;
using System;
using RalriVel.UsbPackets;

namespace RalriVel
{
    public static class VoicePromptUpdater
    {
        public static bool UpdateVoicePrompt(VoicePromptUpdateData updateData)
        {
            // initialize progress bar
            UpdateProgress(0.0f, updateData.OnProgressUpdate);


            // PROGRAM_ISD_DATA
            {
                // The first call passes 0xff as the length but an empty array, and reads no image
                // bytes.
                byte numBytes = 0xff;
                byte[] theExtraBytes = new byte[0];
                UsbCommunicator.DoCommunication(
                    updateData.Device,
                    updateData.ProgramIsdDataPacket,
                    numBytes,
                    theExtraBytes);
            }


            // initialize binary data stream
            int streamoffset = 0;


            // SET motorola start row
            {
                byte numBytes = 32;
                byte[] theExtraBytes = new byte[numBytes];
                // Copies bytes 0 to 31, leaving streamoffset at 32.
                for (int i = 0; i < theExtraBytes.Length; i++)
                {
                    theExtraBytes[i] = updateData.BinaryData[streamoffset++];
                }
                UsbCommunicator.DoCommunication(
                    updateData.Device,
                    updateData.ProgramIsdDataPacket,
                    numBytes,
                    theExtraBytes);
            }



            // send a bunch of binary data in 29 byte chuncks
            {
                byte numBytes = 29;
                byte[] theExtraBytes = new byte[numBytes];
                // Each pass overwrites all 29 bytes of the reused buffer before sending. The loop
                // moves streamoffset from 32 to 32 + 4518 × 29 = 131054.
                for (int i = 0; i < 4518; i++)
                {
                    // read in 29 bytes
                    for (int j = 0; j < theExtraBytes.Length; j++)
                    {
                        theExtraBytes[j] = updateData.BinaryData[streamoffset++];
                    }
                    UsbCommunicator.DoCommunication(
                        updateData.Device,
                        updateData.ProgramIsdDataPacket,
                        numBytes,
                        theExtraBytes);


                    // Reports bytes consumed over total length after each chunk. For a 131072-byte
                    // image the first report is 61/131072 ≈ 0.0005 and the last is 131054/131072 ≈
                    // 0.9999; no later report reaches 1.0.
                    UpdateProgress((float)streamoffset / updateData.BinaryData.Length, updateData.OnProgressUpdate);
                }
            }




            // SET motorola stop row
            {
                byte numBytes = 18;
                byte[] theExtraBytes = new byte[numBytes];
                // Copies bytes 131054 to 131071, ending exactly at 131072.
                for (int i = 0; i < theExtraBytes.Length; i++)
                {
                    theExtraBytes[i] = updateData.BinaryData[streamoffset++];
                }
                UsbCommunicator.DoCommunication(
                    updateData.Device,
                    updateData.ProgramIsdDataPacket,
                    numBytes,
                    theExtraBytes);
            }


            // last one is the payload command with no extra bytes
            {
                byte numBytes = 0;
                byte[] theExtraBytes = new byte[numBytes];
                UsbCommunicator.DoCommunication(
                    updateData.Device,
                    updateData.ProgramIsdDataPacket,
                    numBytes,
                    theExtraBytes);
            }


            return true;
        }


        /// <summary>
        /// A null callback is skipped, so OnProgressUpdate may be left unset.
        /// </summary>
        private static void UpdateProgress(float progress, Action<float> action)
        {
            if (action != null)
            {
                action(progress);
            }
        }




        /// <summary>
        /// Input bundle for UpdateVoicePrompt. BinaryData needs at least 131072 bytes, since every
        /// index is read without a length check.
        /// </summary>
        public class VoicePromptUpdateData
        {
            public UsbDevice Device { get; set; }

            public UsbPacket ProgramIsdDataPacket { get; set; }

            public byte[] BinaryData { get; set; }

            public Action<float> OnProgressUpdate { get; set; }
        }
    }
}
