/*
 * Reports whether a network was connected, and whether it was Wi-Fi, at the moment the instance
 * was created.
 */
using System;
using Util = Java.Lang.Runnable;
using Android.Net;
using Android.Content;
using Android.App;
using static Android.Net.ConnectivityManager;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps.Model;

namespace DominaCloud
{
	public class ReachabilityHelper
	{
		NetworkInfo info;

		ConnectivityManager connectivityManager;

		public ReachabilityHelper()
		{
			connectivityManager = (ConnectivityManager)Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
			// Taken once, so later changes are not seen and a new instance is needed to recheck.
			// Null means no active network, which makes both properties false.
			info = connectivityManager.ActiveNetworkInfo;
		}

		public bool isOnline
		{
			get
			{
				if (info == null)
					return false;

				return info.IsConnected;
			}
		}

		public bool isWifi
		{
			get
			{
				if (info == null)
					return false;

				return info.Type == ConnectivityType.Wifi;
			}
		}

	}
}
