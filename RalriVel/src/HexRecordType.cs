/*
 * Names the Intel HEX record-type byte values; codes 3 and 5 have no member.
 */
namespace RalriVel
{
    public enum HexRecordType
    {
        DataRecord = 0,
        EndOfFileRecord = 1,
        ExtendedSegmentAddressRecord = 2,
        ExtendedLinearAddressRecord = 4,
    }
}
