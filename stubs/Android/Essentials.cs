// Stand-in for Xamarin.Essentials Connectivity: the kinds of network the phone is on, from the device's settings.
using System.Collections.Generic;

namespace Xamarin.Essentials
{
	public enum ConnectionProfile { Cellular = 2, WiFi = 4 }

	public static class Connectivity
	{
		public static IEnumerable<ConnectionProfile> ConnectionProfiles =>
			!global::Android.DeviceSettings.Online ? new ConnectionProfile[0]
			: new[] { global::Android.DeviceSettings.WifiEnabled ? ConnectionProfile.WiFi : ConnectionProfile.Cellular };
	}
}
