/*
 * Builds a command report from a packet's template and the caller's arguments, writes it to a
 * device, and reads back one response report when the packet defines one. The public
 * DoCommunication allows only one exchange per device at a time, and callers for a busy device
 * wait on a shared monitor. The private overload does the write, the post-write delay, the read
 * and the result extraction. It re-sends a firmware-version request when an I-series device echoes
 * the wrong command byte, for up to three tries in all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DeviceLib;
using RalriVel.UsbPackets;

namespace RalriVel
{
    public static class UsbCommunicator
    {
        // this object handles synchronization of communication to ensure no more than one USB write/read happens at a time
        static private Object Locker = new Object();
        /// <summary>
        /// Devices with an exchange in progress. The set is touched only under Locker: a device is
        /// added before its exchange and removed after it.
        /// </summary>
        static private HashSet<UsbDevice> DoingCommunication = new HashSet<UsbDevice>();
        static readonly int MaxRetries = 3;

        /// <summary>
        /// retryNumber counts tries already made. The public entry passes 0, so tries 1 to 3 go
        /// ahead and a fourth returns an empty array. The method returns null when the packet
        /// expects no response.
        /// </summary>
        static private byte[] DoCommunication(UsbDevice device, UsbPacket packet, int retryNumber, params object[] args)
        {
            if(++retryNumber > MaxRetries)
            {
                Logger.Error("Communication for packet {0} failed {1} times, returning empty result", packet.Identifier, retryNumber);
                return new byte[] { };
            }
            byte[] result = null;

            Logger.Info("Device {0}: Doing communication for USB packet '{1}'", device.ProductID, packet.Identifier);

            // Offsets that no command value sets stay zero.
            byte[] writeData = new byte[device.InputReportByteLength];

            int currentArgIndex = 0;
            foreach (var commandValue in packet.Command.CommandValues)
            {
                // A template value of UserSuppliedCommandValue marks a slot taken from args in
                // order; a byte fills one offset, a byte array fills consecutive offsets.
                if (commandValue.Value != UsbPacketInstances.UserSuppliedCommandValue)
                {
                    writeData[commandValue.Offset] = (byte)commandValue.Value;
                }
                else
                {
                    // args must supply one byte or byte array for each marked slot, in slot order;
                    // any other type, such as an int, throws, which is why callers cast to byte.
                    if (args[currentArgIndex] is byte)
                    {
                        writeData[commandValue.Offset] = (byte)args[currentArgIndex++];
                    }
                    else if (args[currentArgIndex] is byte[])
                    {
                        var byteArr = args[currentArgIndex++] as byte[];
                        for (int i = 0; i < byteArr.Length; ++i)
                        {
                            writeData[commandValue.Offset + i] = byteArr[i];
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Invalid argument type {0} for argument {1}", args[currentArgIndex].GetType(), args[currentArgIndex]));
                    }
                }
            }

            device.WriteBufferToDevice(writeData);

            // sleep to meet delay time after writing
            System.Threading.Thread.Sleep(packet.DelayTime);

            // Only the first response value is used: its NumBytes bytes starting at its Offset.
            if (packet.Response.ResponseValues.Any())
            {
                byte[] readData = new byte[device.OutputReportByteLength];
                device.ReadBufferFromDevice(ref readData);

                // some devices drop commands sometimes, so retry when the echoed command byte doesn't match the one written
                if (ProductIDs.IsISeriesDevice(device.ProductID) && packet.Identifier == UsbPacketIdentifier.GetFirmwareVersion)
                {
                    if (readData[1] != writeData[1])
                    {
                        Logger.Error("Packet {0} read doesn't match write, retrying...", packet.Identifier);
                        return DoCommunication(device, packet, retryNumber, args);
                    }
                }

                var responseValue = packet.Response.ResponseValues.First();
                result = new byte[responseValue.NumBytes];
                for (int i = 0; i < result.Length; ++i)
                {
                    result[i] = readData[responseValue.Offset + i];
                }
            }

            return result;
        }

        /// <summary>
        /// Only callers for the same device wait for each other; different devices can talk at
        /// once. The finally block releases the device even when the exchange throws.
        /// </summary>
        static public byte[] DoCommunication(UsbDevice device, UsbPacket packet, params object[] args)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            if (packet == null)
                throw new ArgumentNullException("packet");

            lock (Locker)
            {
                // Monitor.Wait gives up Locker while waiting, which lets the releasing thread take
                // it in its finally block.
                while (DoingCommunication.Contains(device))
                    System.Threading.Monitor.Wait(Locker);

                DoingCommunication.Add(device);
            }

            byte[] returnResult = new byte[] { };
            try
            {
                returnResult = DoCommunication(device, packet, 0, args);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                lock (Locker)
                {
                    DoingCommunication.Remove(device);
                    // PulseAll wakes every waiter, and each rechecks whether its own device is now
                    // free.
                    System.Threading.Monitor.PulseAll(Locker);
                }
            }

            return returnResult;
        }
    }
}
