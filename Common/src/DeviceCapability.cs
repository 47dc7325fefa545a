/*
 * Bit flags for device features; each member is its own bit, so values combine with bitwise OR.
 */
using System;

namespace Common
{
    [Flags]
    public enum DeviceCapability
    {
        Standard = 1,
        SupportsCustomPresets = 1 << 1,
        SupportsCustomVoicePrompts = 1 << 2,
        IsCnxDevice = 1 << 3
    }
}
