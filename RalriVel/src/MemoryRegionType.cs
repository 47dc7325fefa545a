/*
 * Tags memory regions as ProgramMem, EEData or Config; End is 0xff rather than the next number in
 * sequence.
 */
namespace RalriVel
{
    internal enum MemoryRegionType
    {
        ProgramMem = 1,
        EEData = 2,
        Config = 3,
        End = 0xff,
    }
}
