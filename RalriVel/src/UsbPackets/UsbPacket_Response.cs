/*
 * Describes which parts of a device reply to read, each as a start offset and a byte count.
 */
using System.Collections.Generic;

namespace RalriVel.UsbPackets
{
    public class UsbPacket_Response
    {
        public IEnumerable<ResponseValue> ResponseValues { get; set; }



        public class ResponseValue
        {
            public int Offset { get; set; }

            public int NumBytes { get; set; }
        }
    }
}
