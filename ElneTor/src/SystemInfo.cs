/*
 * Reads machine details: the manufacturer and model from WMI, and a MAC address used as an
 * identifier.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace ElneTor
{
	public static class SystemInfo
	{
		public static string GetDeviceModel()
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
			using (ManagementObjectCollection mObjectCollection = searcher.Get())
			{
				foreach (ManagementObject mo in mObjectCollection)
				{
					// Only the first WMI result is read. If there is none, an empty string is
					// returned.
					using (mo)
					{
						return string.Format("{0} {1}", mo["manufacturer"].ToString(), mo["model"].ToString());
					}
				}
			}

			return string.Empty;
		}
		
		public static string GetUniqueIdentifier()
		{
			// Pick the network adapter with the fastest speed, and use its mac address as a unique id.
			string MacAddress = string.Empty;
			long MaxSpeed = -1;
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				string tempMac = nic.GetPhysicalAddress().ToString();
				// Requiring a strictly greater speed keeps the first adapter among ties. Addresses
				// shorter than 12 hex characters are skipped, and if no adapter qualifies the
				// result is empty.
				if (nic.Speed > MaxSpeed &&
					!string.IsNullOrEmpty(tempMac) &&
					tempMac.Length >= 12)
				{
					MaxSpeed = nic.Speed;
					MacAddress = tempMac;
				}
			}

			return MacAddress;
		}
	}
}
