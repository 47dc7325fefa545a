/*
 * Names which of a UsbDevice's two streams a handle call targets.
 */
namespace DeviceLib
{
	public enum HandleType
	{
		Read,
		Write
	}
}
