// Stand-in for Android.Net and Android.Net.Wifi: the active network, the Wi-Fi radio, its connection and scan list,
// all taken from the device's settings (DeviceSettings); and Android's Uri.
using System.Collections.Generic;
using System.Linq;

namespace Android.Net
{
	public enum ConnectivityType { Mobile = 0, Wifi = 1 }

	public class NetworkInfo : Java.Lang.Object
	{
		public NetworkInfo(ConnectivityType type) { Type = type; }
		public ConnectivityType Type { get; }
		public bool IsConnected => true;
		public override string ToString() => Type == ConnectivityType.Wifi ? "WIFI" : "MOBILE";
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		// Null when the phone has no network; Wi-Fi when it is joined to one, mobile data otherwise.
		public NetworkInfo ActiveNetworkInfo => !DeviceSettings.Online ? null
			: new NetworkInfo(DeviceSettings.WifiEnabled ? ConnectivityType.Wifi : ConnectivityType.Mobile);
	}

	public class Uri : Java.Lang.Object
	{
		readonly string text;
		Uri(string text) { this.text = text; }
		public static Uri Parse(string uriString) => new Uri(uriString);
		public override string ToString() => text;
	}
}

namespace Android.Net.Wifi
{
	public class ScanResult : Java.Lang.Object
	{
		public ScanResult(string ssid) { Ssid = ssid; }
		public string Ssid { get; }
	}

	public class WifiManager : Java.Lang.Object
	{
		public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";
		public bool IsWifiEnabled => DeviceSettings.WifiEnabled;

		// Results of the last scan: the networks in range, seen only with the location permission.
		public IList<ScanResult> ScanResults =>
			DeviceSettings.IsGranted(Manifest.Permission.AccessFineLocation) || DeviceSettings.IsGranted(Manifest.Permission.AccessCoarseLocation)
				? DeviceSettings.ScanList.Select(s => new ScanResult(s)).ToList() : new List<ScanResult>();

		public bool StartScan()
		{
			if (!IsWifiEnabled) return false;
			App.Application.Context.SendBroadcast(new Content.Intent(ScanResultsAvailableAction));
			return true;
		}
	}
}
