/*
 * Gives names to numeric identifier values; Phantom and PX220 share 0x2114, so the two compare
 * equal.
 */
namespace Common
{
	public enum BootloaderID
	{
		PX51				= 0x2005,
		XP510				= 0x2006,
		Phantom				= 0x2114,
		Z300				= 0x2111,
		PX220				= 0x2114,
		i10					= 0x210D,
		i30					= 0x210A,
		i60					= 0x2105,
		i60_Transmitter		= 0x2101,
		i70					= 0x211C,
		i70_Transmitter		= 0x2118,
		PX8					= 0x2124,
		PX8_Transmitter		= 0x2121,
	}
}
