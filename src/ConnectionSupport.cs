/*
 * Connects the app to home-automation devices, either on the local network or through a remote
 * server, and talks to the cloud service about notifications and the user's list of systems. A
 * connection runs in three steps: probe, login, web view. doConnect and doSavedConnect fetch the
 * probe script, decodeXml turns its reply into a MAC and a type code, and doLogin posts
 * credentials and opens a web view activity that carries the resulting cookies. getCookie picks
 * the cookies for a local or remote connection and may fill device.remoteUrl, which doSavedConnect
 * reads for its remote retry. Shared state lives in GlobalValues and in the default shared
 * preferences, which hold the favourite token. Many network failures end in a toast or an empty
 * result instead of an exception.
 */
using System;
using System.Net;
using Android.Content;
using System.Xml;
using AndroidX.Core.Content;
using Android;
using System.Net.Http;
using Android.Preferences;
using Android.Widget;
using System.Collections.Generic;
using Android.Locations;
using Android.Util;
using Android.Views;
using Newtonsoft.Json;
using Android.App;
using Xamarin.Essentials;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using Java.Util.Zip;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using System.Security.Cryptography;
using System.Text;

namespace DominaCloud
{
	public static class ConnectionSupport
	{
		/// <summary>
		/// getProbeUrl appends this path, and the reply is the XML that decodeXml reads.
		/// </summary>
		static string probeScript = "/revealcode.php";
		static string loginScript = "/loginapp.php";
		/// <summary>
		/// getHomeUrl indexes this array by device type code. decodeXml yields 0, 1 or 2, so type 0
		/// opens the first path and type 2 opens "/". An index outside 0..3 throws
		/// IndexOutOfRangeException.
		/// </summary>
		static string[] modeUrls = new string[] { "/_TS01/main.php", "/main.php", "/", "/maintenance" };

		/// <summary>
		/// GetCookieContainer uses this WebClient so that a server that doesn't answer makes the
		/// request give up after about 4 seconds.
		/// </summary>
		public class WebClientWithTimeout : WebClient
		{
			protected override WebRequest GetWebRequest(Uri address)
			{
				var wr = base.GetWebRequest(address);
				wr.Timeout = 4000; // timeout in milliseconds (ms)
				return wr;
			}
		}

		private static string getLoginUrl(string ipadd)
		{
			if (ipadd.StartsWith("http://") || ipadd.StartsWith("https://"))
				return ipadd + loginScript;
			else
				return "http://" + ipadd + loginScript;
		}

		private static string getProbeUrl(string ipadd)
		{
			if (ipadd.StartsWith("http://") || ipadd.StartsWith("https://"))
				return ipadd + probeScript;
			else
				return "http://" + ipadd + probeScript;
		}

		/// <summary>
		/// Uses the same prefix rule, with dType choosing the path from modeUrls.
		/// </summary>
		private static string getHomeUrl(string ipadd, int dType)
		{
			if (ipadd.StartsWith("http://") || ipadd.StartsWith("https://"))
				return ipadd + modeUrls[dType];
			else
				return "http://" + ipadd + modeUrls[dType];
		}

		/// <summary>
		/// Asks the server to mark the current user's notifications as read, then refreshes the
		/// badge on the main view if one exists. The server's reply is not used, and only
		/// WebException is caught.
		/// </summary>
		public static void SetNotificationsRead()
		{
			WebClientEx client = new WebClientEx(new CookieContainer());
			try
			{
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add("email", GlobalValues.username);
				dic.Add("command", "MarkNotificationsRead");
				String msg = GlobalValues.sendGetMessageToServer(dic);

				if (GlobalValues.mainVC != null)
				{
					GlobalValues.mainVC.setNotificationsBadge();
				}
			}
			catch (WebException ex)
			{
				//device probably disconnected
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Returns an empty list when a WebException occurs. JSON errors are not caught and reach
		/// the caller.
		/// </summary>
		public static List<remoteNotification> getNotificationsList()
		{
			List<remoteNotification> response = new List<remoteNotification>();
			WebClientEx client = new WebClientEx(new CookieContainer());
			try
			{
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add("email", GlobalValues.username);
				dic.Add("command", "GetNotifications");
				// The server sends the notification objects without enclosing brackets, so
				// wrapping the reply in [ ] makes it a JSON array. For example, "{…},{…}" gives
				// two items, and an empty reply gives "[]", which is an empty list.
				String msg = "[" + GlobalValues.sendGetMessageToServer(dic) + "]";

				response = JsonConvert.DeserializeObject<List<remoteNotification>>(msg);
			}
			catch (WebException ex)
			{
				//device probably disconnected
				Console.WriteLine(ex.Message);
				return new List<remoteNotification>();
			}
			return response;
		}
		/// <summary>
		/// Asks the server to delete all notifications of the current user. The reply is ignored,
		/// and a WebException is only logged.
		/// </summary>
		public static void DeleteRemoteNotifications()
		{
			WebClientEx client = new WebClientEx(new CookieContainer());
			try
			{
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add("email", GlobalValues.username);
				dic.Add("command", "DeleteAllNotifications");
				String msg = GlobalValues.sendGetMessageToServer(dic);
			}
			catch (WebException ex)
			{
				//device probably disconnected
				Console.WriteLine(ex.Message);
			}
		}
		/// <summary>
		/// Posts a getSystem operation for idImpianto to /Main on the connection host over HTTPS,
		/// reads systemId from the JSON reply and stores it as a cookie on path "/". On a
		/// WebException the container comes back empty. JSON errors and a missing systemId are not
		/// caught.
		/// </summary>
		public static CookieContainer GetCookieContainer(string idImpianto)
		{
			using (var client = new WebClientWithTimeout())
			{
				// This setting belongs to ServicePointManager, so it applies to every later
				// request the process makes, not only this one.
				System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				CookieContainer cookies = new CookieContainer();
				var nvc = new System.Collections.Specialized.NameValueCollection();
				nvc["operation"] = "getSystem";
				nvc["id_impianto"] = idImpianto;

				try
				{
					var response = client.UploadValues("https://" + GlobalValues.connectionHost + "/Main", nvc);
					var jsonString = System.Text.Encoding.Default.GetString(response);
					dynamic dynObj = JsonConvert.DeserializeObject(jsonString);
					var systemId = (string)dynObj["systemId"];
					// The cookie domain comes from the DOMINACLOUD_COOKIE_DOMAIN environment
					// variable and falls back to a fixed default when the variable is unset.
					var cookie = new Cookie("systemId", systemId, "/", Environment.GetEnvironmentVariable("DOMINACLOUD_COOKIE_DOMAIN") ?? "cloud-vendor.example");
					cookies.Add(cookie);
				}
				catch (WebException)
				{
				}
				return cookies;
			}
		}
		/// <summary>
		/// The favourite is kept under "FavouriteToken" in the default shared preferences, and the
		/// result is null when none is set.
		/// </summary>
		public static string getFavourite()
		{
			Context context = Application.Context;
			var prefs = PreferenceManager.GetDefaultSharedPreferences(context);
			String favouriteDevice = prefs.GetString("FavouriteToken", null);
			return favouriteDevice;
		}

		/// <summary>
		/// A null MAC never matches. Without this check, a null MAC would equal an unset (null)
		/// favourite and return true.
		/// </summary>
		public static bool isFavourite(string MAC)
		{
			if (MAC == null) return false;
			var fav = getFavourite();
			if (fav == MAC)
				return true;
			return false;
		}

		/// <summary>
		/// A null MAC removes the key. Apply writes the change asynchronously.
		/// </summary>
		public static void setFavourite(string MAC)
		{
			Context context = Application.Context;
			var prefs = PreferenceManager.GetDefaultSharedPreferences(context);
			var editor = prefs.Edit();
			if (MAC == null)
				editor.Remove("FavouriteToken");
			else
				editor.PutString("FavouriteToken", MAC);
			editor.Apply();
		}

		/// <summary>
		/// Runs only on WiFi or when the user is logged in. When logged in, it searches the address
		/// book by MAC. A Locale device goes through the IoT check, and any other device goes
		/// through doSavedConnect, remote when off WiFi, with only_logged true so that failures
		/// stay silent. If no address-book entry matched, the IoT book is searched by its RN MAC.
		/// Each match shows the overlay, waits 3 seconds and hides it.
		/// </summary>
		public static async Task OpenFavourite()
		{
			var current = Connectivity.ConnectionProfiles;
			if (!current.Contains(Xamarin.Essentials.ConnectionProfile.WiFi) && !GlobalValues.loggedIn)
				return;
			String MAC = getFavourite();
			if (MAC != null)
			{
				bool pgfound = false;
				if (GlobalValues.loggedIn)
				{
					List<deviceInfo> list = AddressBookManager.GetAddressBook();
					foreach (deviceInfo dev in list)
					{
						if (dev.MACAddress == MAC)
						{
							// The cookie is fetched before the overlay appears. With the new
							// server this makes a blocking network call through
							// GetCookieContainer.
							CookieContainer container = ConnectionSupport.getCookie(dev);
							GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Visible;
							if (dev.type == DeviceType.Locale)
							{
								await ConnectToIOTDevice(dev.LocalIpAddress, dev.MACAddress, dev.Impianto);
							}
							else
							{
								await ConnectionSupport.doSavedConnect(GlobalValues.mainVC.loadingOverlay, dev, GlobalValues.mainVC, container, !GlobalValues.rh.isWifi, true);
							}
							await Task.Delay(3000);
							GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Gone;
							pgfound = true;
						}
					}
				}
				if (!pgfound)
				{
					List<deviceInfoIOT> list = AddressBookManager.GetIOTBook();
					foreach (deviceInfoIOT dev in list)
					{
						if (dev.RNMac == MAC)
						{
							GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Visible;
							// Entries from the IoT book carry no system id, so impianto is passed
							// as null.
							await ConnectToIOTDevice(dev.IpAddress, dev.RNMac, null);

							await Task.Delay(3000);
							GlobalValues.mainVC.loadingOverlay2.Visibility = ViewStates.Gone;
						}
					}
				}
			}
		}

		/// <summary>
		/// Hands the address, MAC and system id to AveIOT.OpenIOTCheck. Here impianto may be null.
		/// </summary>
		public static async Task ConnectToIOTDevice(string ip_address, string MACAddress, string impianto)
		{
			var aveIOT = new dominacloud_ios.ServiceClasses.AveIOT();
			aveIOT.OpenIOTCheck(ip_address, MACAddress, impianto);
		}

		/// <summary>
		/// The connection counts as remote when not on WiFi or when forced. Old server, remote:
		/// fills a missing remoteUrl through GetRemoteUrl and returns empty cookies. New server,
		/// remote: returns the systemId cookie and always overwrites remoteUrl with the /access
		/// address. Old server, local: empty cookies. New server, local: the systemId cookie. A
		/// null device gives an empty container.
		/// </summary>
		public static CookieContainer getCookie(deviceInfo device, bool force_remote = false)
		{
			if (device == null)
				return new CookieContainer();
			if (GlobalValues.rh.isWifi == false || force_remote == true)
			{
				if (GlobalValues.useNewServer == false)
				{
					if (String.IsNullOrEmpty(device.remoteUrl))
					{
						device.remoteUrl = GetRemoteUrl(device.MACAddress);
					}
					return new CookieContainer();
				}
				else
				{
					CookieContainer container = GetCookieContainer(device.Impianto);
					device.remoteUrl = "https://" + GlobalValues.connectionHost + "/access";
					return container;
				}
			}
			else
			{
				if (GlobalValues.useNewServer == false)
				{
					return new CookieContainer();
				}
				else
				{
					CookieContainer container = GetCookieContainer(device.Impianto);
					return container;
				}
			}
		}

		/// <summary>
		/// Probes the remote or local address, allowing 10 seconds remotely and 4 locally, and
		/// accepts only a reply whose MAC and type match the saved device. If a password is saved
		/// it logs in; otherwise it opens the login screen unless only_logged is set. When a local
		/// attempt fails or mismatches and the device allows remote access, it calls itself once
		/// with remote true. A remote attempt never retries, so the recursion is at most one level
		/// deep.
		/// </summary>
		public static async Task doSavedConnect(View loadingView, deviceInfo di, Context nav, CookieContainer container, bool remote = false, bool only_logged = false)
		{
			loadingView.Visibility = ViewStates.Visible;
			try
			{
				WebInterface wi = new WebInterface(container);
				string ipToUse;
				if (remote == true)
					ipToUse = getProbeUrl(di.remoteUrl);
				else
					ipToUse = getProbeUrl(di.LocalIpAddress);
				HttpResponseMessage response = await wi.MakeGetRequest(ipToUse, remote ? 10 : 4);

				if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					var content = await response.Content.ReadAsStringAsync(); 
					var arr = decodeXml(content);
					// Length == 2 is tested before arr[1] is parsed. Short-circuit evaluation
					// keeps an empty array from reaching Int32.Parse.
					if (arr != null && arr.Length == 2 && isTypeOk(di.type, Int32.Parse(arr[1])) && arr[0] == di.MACAddress)
					{
						if (di.password != null)
						{
							await doLogin(nav, di, remote, container, only_logged);
						}
						else if (only_logged == false)
						{
							Intent intent = new Intent(nav, typeof(LoginActivity));
							intent.PutExtra("devinfo", di.ToByteArray());
							intent.PutExtra("remoteLogin", remote);
							nav.StartActivity(intent);
						}
					}
					else
					{
						// This branch runs when the address answered but reported another MAC or
						// an incompatible type.
						if (remote == false && di.canRemoteConnect)
						{
							//Try with remote
							CookieContainer rcookieContainer = getCookie(di, true);
							if (di.remoteUrl != null)
								await doSavedConnect(loadingView, di, nav, rcookieContainer, true, only_logged);
							else if (only_logged == false)
								Toast.MakeText(nav, Resource.String.noremotefound, ToastLength.Long).Show();
						}
						else if (only_logged == false)
						{
							if (remote == true)
								Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
							else
								Toast.MakeText(nav, Resource.String.wrongdeviceaddresses, ToastLength.Long).Show();
						}
					}
				}
				else
				{
					if (remote == false && di.canRemoteConnect)
					{
						// Checks that the phone is online before spending a remote attempt.
						if (new ReachabilityHelper().isOnline)
						{
							//Try with remote
							CookieContainer rcookieContainer = getCookie(di, true);
							if (di.remoteUrl != null)
								await doSavedConnect(loadingView, di, nav, rcookieContainer, true, only_logged);
							else if (only_logged == false)
								Toast.MakeText(nav, Resource.String.noremotefound, ToastLength.Long).Show();
						}
						else if (only_logged == false)
							Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
					}
					else if (only_logged == false)
						Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
				}
			}
			catch
			{
				// Any exception ends here, including ones thrown by doLogin or by parsing the
				// probe reply. only_logged keeps it silent.
				if (only_logged == false)
					Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
			}
			finally
			{
				// Runs on every path, so the loading view is hidden even after a nested remote
				// attempt.
				loadingView.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// A device saved as Domotica accepts any reported type except Antifurto, and every other
		/// saved type needs an exact match. For example, saved Domotica with reported Antifurto
		/// gives false, and saved Antifurto with reported Antifurto gives true.
		/// </summary>
		public static bool isTypeOk(int dbtype, int remotetype)
		{
			if (dbtype == DeviceType.Domotica && remotetype != DeviceType.Antifurto)
				return true;
			return dbtype == remotetype;
		}

		/// <summary>
		/// Reads the macaddress and devtype children of the root. devtype is compared
		/// case-insensitively and mapped to 0, 1 or 2. For example, "wbs" gives [mac, "1"]. An
		/// unknown devtype, malformed XML or a missing node gives an empty array, never null.
		/// </summary>
		public static string[] decodeXml(string xml)
		{

			try
			{
				string[] retstrings = new string[2];
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);

				XmlElement root = doc.DocumentElement;
				// SelectSingleNode returns null when the child is missing, so InnerText throws and
				// the catch returns the empty array.
				retstrings[0] = root.SelectSingleNode("macaddress").InnerText;
				int type;
				string devtype = root.SelectSingleNode("devtype").InnerText;
				if (devtype.ToUpper() == "TS01")
				{
					type = 0;//T2
				}
				else if (devtype.ToUpper() == "WBS" || devtype.ToUpper() == "TS0X-ARM")
				{
					type = 1;//T4
				}
				else if (devtype.ToUpper() == "AF927")
				{
					type = 2;//Alpha4
				}
				else
				{
					type = -1;
					return new string[0];
				}

				retstrings[1] = type.ToString();

				return retstrings;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return new string[0];
			}

		}

		/// <summary>
		/// Asks the cloud service for the remote URL of a MAC and reads the Url field from the JSON
		/// reply. It returns null on a WebException or when the reply deserializes to null. The MAC
		/// is sent as given.
		/// </summary>
		public static String GetRemoteUrl(String mac)
		{
			string macToProcess = mac.ToLower();
			WebClientEx client = new WebClientEx(new CookieContainer());
			try
			{
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add("command", "url");
				dic.Add("mac", mac);
				dic.Add("email", GlobalValues.username);
				String msg = GlobalValues.sendGetMessageToServer(dic);
				remoteUrl url = JsonConvert.DeserializeObject<remoteUrl>(msg);
				return url?.Url;
			}
			catch (WebException ex)
			{
				//device probably disconnected
				Console.WriteLine(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Fetches the user's systems with the "listext3" command and converts each one into a
		/// deviceInfo, then filters out linked entries. An empty reply gives an empty list. Missing
		/// coordinates become 0, and numbers are parsed with invariant culture. Because only
		/// WebException is caught, errors from the parse calls reach the caller.
		/// </summary>
		public static List<deviceInfo> getRemoteDevicesList()
		{
			List<deviceInfo> remoteDevices = new List<deviceInfo>();
			List<deviceInfo> filteredRemoteDevices = new List<deviceInfo>();
			WebClientEx client = new WebClientEx(new CookieContainer());
			try
			{
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add("email", GlobalValues.username);
				dic.Add("command", "listext3");
				String msg = GlobalValues.sendGetMessageToServer(dic);
				if (msg == "")
				{
					return remoteDevices;
				}
				List<dlDevice> list = JsonConvert.DeserializeObject<List<dlDevice>>(msg);

				foreach (dlDevice p in list)
				{
					// An invitation the user refused has a role other than "1" and user status
					// "9". It is skipped.
					if (p.Role != "1" && p.UserStatus == "9")
					{
						Console.WriteLine("Refused invite found. Excluding it from the list.");
						continue;
					}
					float latitude = 0;
					float longitude = 0;
					if (!String.IsNullOrEmpty(p.Latitude))
					{
						latitude = float.Parse(p.Latitude, NumberFormatInfo.InvariantInfo);
					}
					if (!String.IsNullOrEmpty(p.Longitude))
					{
						longitude = float.Parse(p.Longitude, NumberFormatInfo.InvariantInfo);
					}
					// Ids and descriptions are comma-separated, and pairs are built only when both
					// counts are equal and non-zero. For example, "A,B" with "x,y" gives two
					// pairs, while "A,B" with "x" gives none.
					var slaves = p.idslaves != null ? p.idslaves.Split(",") : new string[0];
					var slavesdescriptions = p.idslavesDescription != null ? p.idslavesDescription.Split(",") : new string[0];
					var masters = p.idmasters != null ? p.idmasters.Split(",") : new string[0];
					var mastersdescriptions = p.idmastersDescription != null ? p.idmastersDescription.Split(",") : new string[0];

					// isPending marks an invitation not yet answered: user status "0" with a role
					// other than "1".
					deviceInfo temp = new deviceInfo() { Latitude = latitude, Impianto = p.Impianto, Longitude = longitude, friendlyDesc = p.Nome, type = Int32.Parse(p.Tipo), MACAddress = p.MAC, LocalIpAddress = p.IP, Status = Int32.Parse(p.Status), Notifications = p.NotificationsEnabled, GeoLocalization = p.GeolocalizationEnabled, isPending = (p.UserStatus == "0" && p.Role != "1"), isMaster = false };

					if (slaves.Length == slavesdescriptions.Length && slaves.Length > 0)
					{
						for (int i = 0; i < slaves.Length; i++)
						{
							deviceInfoIdDesc idd = new deviceInfoIdDesc() { id = slaves[i], description = slavesdescriptions[i] };
							temp.slaves.Add(idd);
						}
					}
					if (masters.Length == mastersdescriptions.Length && masters.Length > 0)
					{
						for (int i = 0; i < masters.Length; i++)
						{
							deviceInfoIdDesc idd = new deviceInfoIdDesc() { id = masters[i], description = mastersdescriptions[i] };
							temp.masters.Add(idd);
						}
					}
					remoteDevices.Add(temp);
				}

				// A device with slaves is always kept, and it is marked master when its first
				// slave is also in the list. A device with masters is kept only when its first
				// master is absent, so a slave shows only when its master is not listed. A device
				// with no links is kept.
				foreach (deviceInfo dev in remoteDevices)
				{
					if (dev.slaves.Count > 0)
					{
						if (FindImpianto(remoteDevices, dev.slaves[0].id) == true)
						{
							dev.isMaster = true;
						}
						filteredRemoteDevices.Add(dev);
					}
					else if (dev.masters.Count > 0)
					{
						if (FindImpianto(remoteDevices, dev.masters[0].id) == false)
						{
							filteredRemoteDevices.Add(dev);
						}
					}
					else
						filteredRemoteDevices.Add(dev);

				}

			}
			catch (WebException ex)
			{
				//device probably disconnected
				Console.WriteLine(ex.Message);
				return new List<deviceInfo>();
			}
			return filteredRemoteDevices;
		}

		/// <summary>
		/// Compares each device's Impianto with codeSearch by ordinal equality. Every device must
		/// have a non-null Impianto, or Equals throws.
		/// </summary>
		public static bool FindImpianto(List<deviceInfo> devices, string codeSearch)
		{

			foreach (deviceInfo device in devices)
			{
				if (device.Impianto.Equals(codeSearch))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Connects to an address the user typed. It validates the address, probes it with a
		/// 10-second timeout and decodes the reply. The device is accepted when Domotica was
		/// requested and the device reported 0 or Domotica, or when Antifurto was requested and
		/// reported. A failed or unreadable probe shows the wrong-type message, and an exception
		/// shows the offline message.
		/// </summary>
		public static async Task doConnect(View LoadingView, String ipadd, Context nav, int type_device, bool savedConnection = false)
		{
			LoadingView.Visibility = ViewStates.Visible;
			try
			{
				if (!isValidHost(ipadd))
				{
					Toast.MakeText(nav, Resource.String.wrongdeviceaddress, ToastLength.Long).Show();
					return;
				}
				WebInterface wi = new WebInterface();
				HttpResponseMessage response = await wi.MakeGetRequest(getProbeUrl(ipadd), 10);
				if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					var content = await response.Content.ReadAsStringAsync();
					var arr = decodeXml(content);
					if (arr != null && arr.Length == 2)
					{
						var dev = new deviceInfo() { LocalIpAddress = ipadd, MACAddress = arr[0], type = Int32.Parse(arr[1]) };

						if (((dev.type == 0 || dev.type == DeviceType.Domotica) && type_device == DeviceType.Domotica) || (dev.type == DeviceType.Antifurto && type_device == DeviceType.Antifurto))
						{
							var addressbook = AddressBookManager.GetAddressBook();
							// A known MAC keeps its saved entry, but its stored IP is updated and
							// saved, so later saved connects use the new address.
							if (addressbook.Any(x => (x.MACAddress == dev.MACAddress)))
							{
								deviceInfo adev = addressbook.First(x => x.MACAddress == dev.MACAddress);
								if (adev.LocalIpAddress != dev.LocalIpAddress)
								{
									adev.LocalIpAddress = dev.LocalIpAddress;
									AddressBookManager.SaveAddressBook(addressbook);
								}

								if (adev.password != null)
								{
									await doLogin(nav, adev, false, new CookieContainer());
								}
								else
								{
									Intent intent = new Intent(nav, typeof(LoginActivity));
									intent.PutExtra("devinfo", adev.ToByteArray());
									intent.PutExtra("remoteLogin", false);
									nav.StartActivity(intent);
								}
							}
							else
							{
								// For an unknown device, a new entry with no credentials goes to
								// the login screen, which takes over from there.
								var newdev = new deviceInfo() { MACAddress = dev.MACAddress, friendlyDesc = null, password = null, username = null, type = dev.type, LocalIpAddress = dev.LocalIpAddress };
								Intent intent = new Intent(nav, typeof(LoginActivity));
								intent.PutExtra("devinfo", newdev.ToByteArray());
								intent.PutExtra("remoteLogin", false);
								nav.StartActivity(intent);
							}
						}
						else
						{
							//Connecting to the wrong type of device
							Toast.MakeText(nav, Resource.String.error_wrongdevicetype, ToastLength.Long).Show();
						}
					}
					else
					{
						Toast.MakeText(nav, Resource.String.error_wrongdevicetype, ToastLength.Long).Show();
					}
				}
				else
				{
					Toast.MakeText(nav, Resource.String.error_wrongdevicetype, ToastLength.Long).Show();
				}
			}
			catch
			{
				Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
			}
			finally
			{
				LoadingView.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// Antifurto devices skip the login post, and the caller's cookies go straight to the web
		/// view. Other devices post the user (when set), language and password to the login script
		/// and forward the cookies WebInterface collected. On success the caller is finished unless
		/// it is a TabbedActivity, so nav must then be an Activity or the cast throws.
		/// </summary>
		public static async Task doLogin(Context nav, deviceInfo addev, bool remote, CookieContainer container, bool only_logged = false)
		{
			string ipToUse = remote ? addev.remoteUrl : addev.LocalIpAddress;

			if (addev.type == DeviceType.Antifurto)
			{
				String cookies = "";
				Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>> cookieDict = new Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>>();
				int subindex = 0;
				// Cookies are flattened twice: once into a header string of "name=value; " pairs,
				// and once into a dictionary keyed by ("domain" + index, domain). For example, two
				// cookies get keys domain0 and domain1, so cookies with the same name from
				// different domains don't collide.
				foreach (Cookie cookie in container.GetAllCookies())
				{
					cookies += cookie.Name + "=" + cookie.Value + "; ";
					var val = new KeyValuePair<String, String>(cookie.Name, cookie.Value);
					cookieDict.Add(new KeyValuePair<String, String>("domain" + subindex, cookie.Domain), val);
					subindex++;
				}
				Intent wIntent;
				if (GlobalValues.reloadOnRotate)
				{
					wIntent = new Intent(nav, typeof(ReloadingWebViewActivity));
				}
				else
				{
					wIntent = new Intent(nav, typeof(WebViewActivity));
				}
				wIntent.PutExtra("cookies", cookies);
				wIntent.PutExtra("cookiesdict", cookieDict.ToByteArray());
				wIntent.PutExtra("url", getHomeUrl(ipToUse, addev.type));
				wIntent.PutExtra("lat", addev.Latitude);
				wIntent.PutExtra("lon", addev.Longitude);
				wIntent.PutExtra("map", addev.type == DeviceType.Locale);
				nav.StartActivity(wIntent);
				if (!(nav is TabbedActivity))
					((Activity)nav).Finish();
				return;
			}

			var postData = new Dictionary<string, string>();
			if (addev.username != null)
				postData.Add("user", addev.username);
			// The language code comes from the device locale, lower-cased.
			postData.Add("Lingua", nav.Resources.Configuration.Locale.Language.ToLower());
			postData.Add("password", addev.password);

			WebInterface wi = new WebInterface(container);
			HttpResponseMessage response = await wi.MakePostRequest(getLoginUrl(ipToUse), postData);
			if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
			{
				String cookiesnew = "";
				Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>> cookieDict = new Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>>();
				var currentcookies = wi.cookies;
				int subindex = 0;
				foreach (Cookie cookie in currentcookies.GetAllCookies())
				{
					cookiesnew += cookie.Name + "=" + cookie.Value + "; ";
					var val = new KeyValuePair<String, String>(cookie.Name, cookie.Value);
					cookieDict.Add(new KeyValuePair<String, String>("domain" + subindex, cookie.Domain), val);
					subindex++;
				}
				Intent wIntent;
				if (GlobalValues.reloadOnRotate)
				{
					wIntent = new Intent(nav, typeof(ReloadingWebViewActivity));
				}
				else
				{
					wIntent = new Intent(nav, typeof(WebViewActivity));
				}
				wIntent.PutExtra("url", getHomeUrl(ipToUse, addev.type));
				wIntent.PutExtra("cookies", cookiesnew);
				wIntent.PutExtra("cookiesdict", cookieDict.ToByteArray());
				wIntent.PutExtra("lat", addev.Latitude);
				wIntent.PutExtra("lon", addev.Longitude);
				wIntent.PutExtra("map", addev.type == DeviceType.Locale);
				nav.StartActivity(wIntent);
				if (!(nav is TabbedActivity))
					((Activity)nav).Finish();
			}
			else if (response == null || (int)response.StatusCode >= 500)
			{
				if (only_logged == false)
					Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
			}
			else
			{
				var addressbook = AddressBookManager.GetAddressBook();
				if (addressbook.Any(x => (x.MACAddress == addev.MACAddress)))
				{
					// The old entry is removed and the cleared one is added, so the device moves
					// to the end of the address book with no password.
					addressbook.Remove(addressbook.First(x => x.MACAddress == addev.MACAddress));
				}
				addev.password = null;
				addressbook.Add(addev);
				AddressBookManager.SaveAddressBook(addressbook);
				if (only_logged == false)
				{
					Toast.MakeText(nav, Resource.String.error_wrongpassword, ToastLength.Long).Show();
					// Avoids opening a second login screen on top of the current one.
					if (!(nav is LoginActivity))
					{
						Intent intent = new Intent(nav, typeof(LoginActivity));
						intent.PutExtra("devinfo", addev.ToByteArray());
						intent.PutExtra("remoteLogin", remote);
						nav.StartActivity(intent);

					}
				}
			}

		}

		public static bool isValidHost(string address)
		{
			Uri uriResult;
			bool result = Uri.TryCreate(address, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
			bool result2 = Uri.TryCreate("http://" + address, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
			IPAddress outIP;
			bool result3 = IPAddress.TryParse(address, out outIP);
			return result || result2 || result3;
		}

		/// <summary>
		/// Opens a Locale device directly in ReloadingWebViewActivity with no probe or login,
		/// passing the address as given, the current embedded path, the map flag and the
		/// container's cookies flattened as in doLogin.
		/// </summary>
		public static async Task doConnectLocale(string ip_address, CookieContainer container, Context nav)
		{
			if (!isValidHost(ip_address))
			{
				((Activity)GlobalValues.mainVC).RunOnUiThread(() =>
				{
					// An empty address gets its own message, separate from a malformed one.
					if (ip_address.Length == 0)
					{
						Toast.MakeText(nav, Resource.String.wrongdeviceaddresslocal, ToastLength.Long).Show();
					}
					else
					{
						Toast.MakeText(nav, Resource.String.wrongdeviceaddress, ToastLength.Long).Show();
					}
				});
				return;
			}
			String cookies = "";
			Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>> cookieDict = new Dictionary<KeyValuePair<String, String>, KeyValuePair<String, String>>();
			int subindex = 0;
			foreach (Cookie cookie in container.GetAllCookies())
			{
				cookies += cookie.Name + "=" + cookie.Value + "; ";
				var val = new KeyValuePair<String, String>(cookie.Name, cookie.Value);
				cookieDict.Add(new KeyValuePair<String, String>("domain" + subindex, cookie.Domain), val);
				subindex++;
			}
			Intent wIntent = new Intent(nav, typeof(ReloadingWebViewActivity));
			wIntent.PutExtra("cookies", cookies);
			wIntent.PutExtra("cookiesdict", cookieDict.ToByteArray());
			wIntent.PutExtra("url", ip_address);
			wIntent.PutExtra("embeddedView", EmbeddedView.getCurrentPath(null));
			wIntent.PutExtra("map", true);
			nav.StartActivity(wIntent);
		}
	}

	/// <summary>
	/// Holds one reply from a UDP device discovery: address, MAC, name and whether the sender is a
	/// router.
	/// </summary>
	public class UDPReponse
	{
		public String ip_address;
		public String mac;
		public String nome;
		public bool isRouter;
	}

	/// <summary>
	/// An id and description pair stored in the slaves and masters lists of deviceInfo. It is
	/// marked Serializable.
	/// </summary>
	[Serializable]
	public class deviceInfoIdDesc
	{
		public string id;
		public string description;
	}
}
