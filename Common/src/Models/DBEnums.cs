namespace Common.Models
{
	public static class DBEnums
	{
		/// <summary>
		/// The numbers follow the device screen's preset tabs, in the order the view model counts
		/// them.
		/// </summary>
		public enum PresetType
		{
			GamePresets = 0,
			ChatPresets = 1,
			VoicePrompts = 2
		}

		/// <summary>
		/// One event a kind of tracking report counts; sent as its number.
		/// </summary>
		public enum TrackingEventID
		{
			User = 1,
			Headset = 2,
			PresetTransfer = 3,
			FirmwareUpdate = 4
		}

		public enum TrackingDataID
		{
			UserIdentifier,
			UserPlatform,
			UserPlatformVersion,
			UserDeviceModel,
			AppVersion,
			HeadsetProductID,
			HeadsetFirmwareVersion,
			PresetName
		}
	}
}
