/*
 * Plain data holders for devices: a DeviceCreationData feeds the Device constructor, which takes
 * its identity and firmware version. VoicePrompt and Preset share a device ID, display name and
 * storage path, and DeviceIdentity groups product IDs, name and capabilities.
 */
using System;
using Version = Common.Models.Version;

namespace Common
{
	public class DeviceCreationData
	{
		public DeviceIdentity Identity { get; set; }
		/// <summary>
		/// Version is the aliased Common.Models type, not System.Version.
		/// </summary>
		public Version Firmware { get; set; }
	}

	public class Device
	{
		public DeviceIdentity Identity { get; set; }
		public Version FirmwareVersion { get; set; }

		/// <summary>
		/// Copies the creation data's values; Identity is the same DeviceIdentity instance, not a
		/// copy. A null argument throws.
		/// </summary>
		public Device(DeviceCreationData creationData)
		{
			Identity = creationData.Identity;
			// Firmware is stored under the name FirmwareVersion.
			FirmwareVersion = creationData.Firmware;
		}
	}

	public class VoicePrompt
	{
		public int DeviceID { get; set; }
		public string DisplayName { get; set; }
		public string StoragePath { get; set; }
	}

	public class Preset
	{
		public int DeviceID { get; set; }
		public string DisplayName { get; set; }
		public string StoragePath { get; set; }
	}

	public class DeviceIdentity
	{
		public int ProductID { get; set; }
		public int BootloadProductID { get; set; }
		public string Name { get; set; }
		public DeviceCapability DeviceCapabilities { get; set; }
	}
}
