// Stand-in for the phone's own state (radios, networks, permissions granted, language, position), set by environment
// variables and read at each use; unset means a working phone.
using System;
using System.Linq;

namespace Android
{
	public static class DeviceSettings
	{
		static string Get(string name, string def) => Environment.GetEnvironmentVariable(name) is string v && v.Trim() != "" ? v.Trim() : def;
		static bool On(string name) => !new[] { "off", "0", "false", "no" }.Contains(Get(name, "on").ToLowerInvariant());
		static string[] List(string value) => value.Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();

		// ANDROID_WIFI: Wi-Fi radio on and joined to ANDROID_SSID. ANDROID_ONLINE: any network at all.
		public static bool WifiEnabled => On("ANDROID_WIFI");
		public static bool Online => On("ANDROID_ONLINE");
		public static string Ssid => Get("ANDROID_SSID", "HomeWiFi");
		public static string[] ScanList => WifiEnabled ? List(Get("ANDROID_WIFI_SCAN", Ssid)) : new string[0];
		public static string Locale => Get("ANDROID_LOCALE", "en");

		// ANDROID_LOCATION "lat,lon": the last position the phone knows.
		public static double[] Location
		{
			get
			{
				var p = List(Get("ANDROID_LOCATION", "45.5496,10.0059"));
				return new[] { double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) };
			}
		}

		// ANDROID_DENY: permissions the user refuses ("ACCESS_FINE_LOCATION" or "android.permission.ACCESS_FINE_LOCATION").
		public static bool Denies(string permission) =>
			List(Get("ANDROID_DENY", "")).Any(d => d.Split('.').Last().Equals(permission.Split('.').Last(), StringComparison.OrdinalIgnoreCase));

		// Permissions the user has granted to the app, kept by the system across starts.
		static Content.ISharedPreferences Granted => Content.FilePreferences.Open("granted_permissions");
		public static bool IsGranted(string permission) => !Denies(permission) && Granted.GetBoolean(permission, false);
		public static Content.PM.Permission Request(string permission)
		{
			bool ok = !Denies(permission);
			var e = Granted.Edit();
			e.PutBoolean(permission, ok);
			e.Commit();
			return ok ? Content.PM.Permission.Granted : Content.PM.Permission.Denied;
		}

		// The system services of this part of the device, by Context.*Service name.
		public static Java.Lang.Object SystemService(string name)
		{
			switch (name)
			{
				case "connectivity": return new Net.ConnectivityManager();
				case "wifi": return new Net.Wifi.WifiManager();
				case "location": return new Locations.LocationManager();
				case "notification": return App.NotificationManager.Instance;
				default: return null;
			}
		}
	}
}
