// Stand-in for Android.Provider.Settings: the intent actions that open the phone's own settings screens.
namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";
	}
}
