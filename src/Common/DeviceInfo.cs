/*
 * Describes one saved device as a public-field record that XmlSerializer writes to the address
 * book file.
 */
using System;
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace DominaCloud
{

	[Serializable()]
	public class deviceInfo 
	{
		public bool isPending;

		public string MACAddress;
		public int type;

		public bool isMaster;

		public bool canRemoteConnect;

		public bool GeoLocalization;
		public bool Notifications;

		public string LocalIpAddress;
		public string friendlyDesc;
		public string password;
		public string username;
		public string remoteUrl;

		public string Impianto;

		bool _originallyLocal = false;
		public bool originallyLocal { get { return _originallyLocal; } set { _originallyLocal = value; } }

		public List<deviceInfoIdDesc> slaves = new List<deviceInfoIdDesc>();
		public List<deviceInfoIdDesc> masters = new List<deviceInfoIdDesc>();

		private float _Latitude;
		public float Latitude
		{
			get { return _Latitude; }
			set
			{
				_Latitude = value;
			}
		}

		/// <summary>
		/// Built fresh from the stored floats on each read; because it is get-only, XmlSerializer
		/// skips it.
		/// </summary>
		public LatLng coords { get { return new LatLng(Latitude, Longitude); } }

		public float Longitude;
		public int Status;

        /// <summary>
        /// True for a DeviceType.Locale entry without a password; isLocaleCompleto is the same test
        /// with a password set, so a Locale entry matches exactly one of the two.
        /// </summary>
        public bool isLocaleSalvatodaRicerca ()
		{
			return ((type == DeviceType.Locale) && (password == null));
		}

		public bool isLocaleCompleto ()
		{
			return ((type == DeviceType.Locale) && (password != null));
		}

	}
}
