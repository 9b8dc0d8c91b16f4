/*
 * Scans for Wi-Fi networks and keeps the distinct non-empty network names in a static list shared
 * by all instances, which stays null until a scan has run. StartScan only asks for a new scan, so
 * ScanResults can still hold an earlier one.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net.Wifi;

namespace NetworkLocation.Utility
{
    public class Wifi
    {
        // names of the Wi-Fi networks found by the last scan
        public static List<string> WiFiNetworks;

        private Context context;

        public Wifi(Context context)
        {
            this.context = context;
        }

        public void GetWifiNetworks()
        {
            WifiManager wifiManager = context.GetSystemService(Context.WifiService) as WifiManager;
            if (wifiManager == null)
                return;
            wifiManager.StartScan();
            WiFiNetworks = wifiManager.ScanResults.Select(x => x.Ssid).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        }
    }
}
