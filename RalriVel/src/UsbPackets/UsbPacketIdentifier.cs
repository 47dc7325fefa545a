/*
 * Keys for the packet table built by UsbPacketInstances. Members take implicit values from 0 in
 * declaration order, so inserting or reordering members renumbers every later one.
 */
namespace RalriVel.UsbPackets
{
    public enum UsbPacketIdentifier
    {
        ChangePreset,
        EditCram,

        EraseDevice,
        GetFirmwareVersion,
        PowerUp,

        ProgramComplete,
        ProgramDevice,
        ProgramIsdData,

        QueryDevice,
        ReadEEPromData,
        ReadProgramData,

        ResetToBootloader,
        ResetToDevice,
        ResetUnit,

        WriteEEPromCommand,
        WriteEEPromData,

        SignFlash,
    }
}
