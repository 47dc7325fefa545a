/*
 * Holds one USB exchange's identifier, command template and response layout, plus the pause
 * UsbCommunicator waits between writing and reading.
 */
using System;

namespace RalriVel.UsbPackets
{
    public class UsbPacket
    {
        public UsbPacketIdentifier Identifier { get; private set; }
        public TimeSpan DelayTime { get; set; }
        public UsbPacket_Command Command { get; set; }
        public UsbPacket_Response Response { get; set; }

        public UsbPacket(UsbPacketIdentifier identifier)
        {
            Identifier = identifier;
        }
    }
}
