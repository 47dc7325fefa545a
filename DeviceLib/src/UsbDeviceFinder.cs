using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceLib
{
	/// <summary>
	/// Finds connected HID devices through HidSharp.
	/// </summary>
	public static class UsbDeviceFinder
	{
		/// <summary>
		/// Raised when a device comes or goes.
		/// </summary>
		public static event EventHandler<DeviceListChangedEventArgs> DevicesChanged
		{
			add { DeviceList.Local.Changed += value; }
			remove { DeviceList.Local.Changed -= value; }
		}

		/// <summary>
		/// The first connected device with one of the product IDs, or null.
		/// </summary>
		public static UsbDevice Find(IEnumerable<int> productIDs)
		{
			HidDevice hidDevice = DeviceList.Local.GetHidDevices().FirstOrDefault(d => productIDs.Contains(d.ProductID));
			if (hidDevice == null)
			{
				return null;
			}

			// UsbDevice's input reports are the ones written to the device: HidSharp's output reports.
			return new UsbDevice(hidDevice.ProductID, hidDevice.GetMaxOutputReportLength(), hidDevice.GetMaxInputReportLength(), hidDevice.Open);
		}
	}
}
