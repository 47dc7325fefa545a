using System.Linq;
using Common;

namespace DeviceLib
{
	public static class ProductIDs
	{
		private static readonly int[] ISeriesDevices =
		{
			(int)ProductID.i10, (int)BootloaderID.i10,
			(int)ProductID.i30, (int)BootloaderID.i30,
			(int)ProductID.i60, (int)BootloaderID.i60,
			(int)ProductID.i60_Transmitter, (int)BootloaderID.i60_Transmitter,
			(int)ProductID.i70, (int)BootloaderID.i70,
			(int)ProductID.i70_Transmitter, (int)BootloaderID.i70_Transmitter,
		};

		/// <summary>
		/// True for an i-series headset or transmitter, in device or bootloader mode.
		/// </summary>
		public static bool IsISeriesDevice(int productID)
		{
			return ISeriesDevices.Contains(productID);
		}
	}
}
