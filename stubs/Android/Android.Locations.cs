// Stand-in for Android.Locations: the location service gives the phone's last known position (DeviceSettings),
// only to an app holding a location permission.
using System.Security;

namespace Android.Locations
{
	public class Criteria : Java.Lang.Object { }

	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }
		public string Provider { get; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";

		public string GetBestProvider(Criteria criteria, bool enabledOnly) => GpsProvider;

		public Location GetLastKnownLocation(string provider)
		{
			if (!DeviceSettings.IsGranted(Manifest.Permission.AccessFineLocation) && !DeviceSettings.IsGranted(Manifest.Permission.AccessCoarseLocation))
				throw new SecurityException("Location permission not granted");
			var p = DeviceSettings.Location;
			return new Location(provider) { Latitude = p[0], Longitude = p[1] };
		}
	}
}
