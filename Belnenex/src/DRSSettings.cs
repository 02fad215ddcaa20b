/*
 * A plain record of one setting: its app, profile, name, identifier, type, location, and its
 * predefined and current values.
 */
namespace Belnenex {
	public struct DRSSettings {
		public string AppName;
		public string ProfileName;
		public string SettingName;
		public uint SettingId;
		public string SettingType;
		public string SettingLocation;
		public uint IsCurrentPredefined;
		public uint IsPredefinedValid;
		public string PredefinedValue;
		public string CurrentValue;
	}
}
