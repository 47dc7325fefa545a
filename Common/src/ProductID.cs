/*
 * Maps product names to fixed integer codes; each transmitter has its own code, distinct from the
 * code of its matching headset.
 */
namespace Common
{
    public enum ProductID
    {
        PX51 = 6520,
        XP510 = 6521,
        Phantom = 8467,
        Z300 = 8466,
        Z300_Transmitter = 8464,
        PX220 = 6533,
        i10 = 8462,
        i30 = 8459,
        i60 = 8454,
        i60_Transmitter = 8450,
        i70 = 8477,
        i70_Transmitter = 8473,
        PX8 = 8485,
        PX8_Transmitter = 8482
    }
}
