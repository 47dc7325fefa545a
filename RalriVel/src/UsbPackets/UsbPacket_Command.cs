/*
 * Describes a command as byte offsets paired with values; a Value of -1 marks a caller-supplied
 * byte.
 */
using System.Collections.Generic;

namespace RalriVel.UsbPackets
{
    public class UsbPacket_Command
    {
        public IEnumerable<CommandValue> CommandValues { get; set; }



        public class CommandValue
        {
            public int Offset { get; set; } // in bytes

            public int Value { get; set; }
        }
    }
}
