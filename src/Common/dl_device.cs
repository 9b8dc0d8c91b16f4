/*
 * Device record whose fields are all strings, with two flags derived from their text values.
 */
namespace DominaCloud
{
	public class dlDevice
	{
		public string Nome { get; set; }
		public string MAC { get; set; }
		public string IP { get; set; }
		public string Tipo { get; set; }
		public string Latitude { get; set; }
		public string Longitude { get; set; }
		public string Status { get; set; }
		public string Geolocalization { get; set; }
		public string Notifications { get; set; }
		public string Role { get; set; }
		public string UserStatus { get; set; }
		public string Impianto { get; set; }
		public string idmasters { get; set; }
		public string idmastersDescription { get; set; }
		public string idslaves { get; set; }
		public string idslavesDescription { get; set; }

		public bool NotificationsEnabled
		{
			get
			{
				if (string.IsNullOrEmpty(Notifications))
					return false;

				// Only the exact string "1" enables notifications; "0", "true" or null all give
				// false.
				return Notifications == "1";
			}
		}

		public bool GeolocalizationEnabled
		{
			get
			{
				if (string.IsNullOrEmpty(Geolocalization))
					return false;

				// Same rule as NotificationsEnabled: "1" is true and anything else is false.
				return Geolocalization == "1";
			}
		}
	}
}
