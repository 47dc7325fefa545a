/*
 * Reports whether any network connection is up, through NetworkInterface.GetIsNetworkAvailable.
 */
using System.Net.NetworkInformation;

namespace ElneTor
{
	public static class NetworkInformation
	{
		public static bool IsNetworkAvailable()
		{
			return NetworkInterface.GetIsNetworkAvailable();
		}
	}
}
