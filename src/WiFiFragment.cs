/*
 * Lets the user reach a plant directly on the local network by typing an IP address, with one
 * address kept per device type in shared preferences. The home-automation and alarm types hand off
 * to ConnectionSupport.doConnect. The localisation type connects through AveIOT and sends a
 * presence query, racing the reply against a two-second timer. The shared presenzaInAttesa flag,
 * swapped atomically, lets only the first of the two finish the attempt. A separate UDP multicast
 * search collects the plants that answer and lists them in a dialog. Picking a plant either opens
 * it or first offers to store it in the IoT address book.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Text;

using Xamarin.Essentials;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Locations;
using Android.OS;
using Android.Views;
using Android.Widget;

using Plugin.CurrentActivity;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AVEbusSharp.AVEDominaPlus;

using dominacloud_ios.ServiceClasses;
using System.Threading.Tasks;
using Preferences = Android.Preferences;

using System.Timers;

namespace DominaCloud
{
	public class WiFiFragment : AndroidX.Fragment.App.Fragment, iOnClickItemListener, iOnLongClickItemListener
	{
        /// <summary>
        /// One AveIOT instance is reused for every localisation attempt. Its presence event is
        /// subscribed in Connect and unsubscribed in Disconnetti.
        /// </summary>
        AveIOT aveiot = new AveIOT();

		RelativeLayout button_domotica;
		RelativeLayout button_antifurto;
		RelativeLayout button_locale;

		TextView txt_domotica;
		TextView txt_antifurto;
		TextView txt_locale;

		ImageView img_domotica;
		ImageView img_antifurto;
		ImageView img_locale;

		Thread threadSearch;
		public System.Timers.Timer timerAVEIoT;
		int presenzaInAttesa; // 1 until the reply or the timer, whichever comes first, handles the presence check

		View Loading;
		AlertDialog dialogListIOTImpianti;
		/// <summary>
		/// Results of the last multicast search. OnClickItem indexes into this list with the
		/// adapter position.
		/// </summary>
		List<UDPReponse> impianti;

		public override void OnCreate(Bundle savedInstanceState) {
			
			base.OnCreate(savedInstanceState);
		}

		public override void OnResume()
		{
			base.OnResume();

			GlobalValues.mainVC.ShowBack(false);
			GlobalValues.mainVC.ShowNuovoImpianto();
		}

		public override View OnCreateView(Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.wifi_layout, container, false);
			button_domotica = (RelativeLayout) view.FindViewById(Resource.Id.button_domotica);
            button_antifurto = (RelativeLayout) view.FindViewById(Resource.Id.button_antifurto);
            button_locale = (RelativeLayout) view.FindViewById(Resource.Id.button_locale);

            txt_domotica = button_domotica.FindViewById<TextView>(Resource.Id.txt_title);
            txt_domotica.Text = Resources.GetString(Resource.String.menu_IndirizzoRemoto);

            txt_antifurto = button_antifurto.FindViewById<TextView>(Resource.Id.txt_title);
            txt_antifurto.Text = Resources.GetString(Resource.String.menu_Antintrusione);

            txt_locale = button_locale.FindViewById<TextView>(Resource.Id.txt_title);
            txt_locale.Text = Resources.GetString(Resource.String.menu_Localizzazione);

            img_domotica = button_domotica.FindViewById<ImageView>(Resource.Id.img_title);
            // Reads the drawable id by field name through reflection on Resource.Drawable. The
            // named field must exist, or GetValue on the returned null throws.
            int rid = (int)typeof(Resource.Drawable).GetField("impianto_tipo_0").GetValue(null);
            img_domotica.SetImageResource(rid);

            img_antifurto = button_antifurto.FindViewById<ImageView>(Resource.Id.img_title);
            rid = (int)typeof(Resource.Drawable).GetField("impianto_tipo_2").GetValue(null);
            img_antifurto.SetImageResource(rid);

            img_locale = button_locale.FindViewById<ImageView>(Resource.Id.img_title);
            rid = (int)typeof(Resource.Drawable).GetField("impianto_tipo_3").GetValue(null);
            img_locale.SetImageResource(rid);

            Loading = view.FindViewById<View>(Resource.Id.Loading);

			button_domotica.Click += (a, b) =>
			{
				OpenDialogIpAddress(DeviceType.Domotica);
			};

            button_antifurto.Click += (a, b) =>
            {
                OpenDialogIpAddress(DeviceType.Antifurto);
            };

            // Localisation needs Wi-Fi. The button checks the current connection profiles and
            // shows an error toast instead of the address dialog when Wi-Fi is absent.
            button_locale.Click += (a, b) =>
            {
                var connectionProfiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
                if (!connectionProfiles.Contains(ConnectionProfile.WiFi))
                {

                    ErroreWifiNonTrovate();
                }
                else
                {
                    OpenDialogIpAddress(DeviceType.Locale);
                }
            };

            // AutoReset false makes the timer fire once per Start. Elapsed runs on a thread-pool
            // thread, which is why its handler and the message handler share an atomic flag.
            timerAVEIoT = new System.Timers.Timer();
            timerAVEIoT.Interval = 2000;
            timerAVEIoT.AutoReset = false;
            timerAVEIoT.Elapsed += timer_VerifyPresenceOf;

			return view;
		}

		private void ErroreWifiNonTrovate()
		{
			
			GlobalValues.mainVC.RunOnUiThread(() =>
			{
				Toast.MakeText(GlobalValues.mainVC, Resource.String.txt_attemptWifi_Error, ToastLength.Long).Show();
			});
		}

		/// <summary>
		/// Pre-fills an editable field with the stored address for this type. The title comes from
		/// the matching button, with home automation as the fallback. Confirming calls Connect with
		/// whatever text was typed; cancelling does nothing.
		/// </summary>
		public void OpenDialogIpAddress(int type)
		{
			EditText et = new EditText(Activity);
			et.SetText(getIPAddressByType(type), TextView.BufferType.Editable);

			AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
			string title = txt_domotica.Text;
			if (type == DeviceType.Antifurto)
				title = txt_antifurto.Text;
			else if (type == DeviceType.Locale)
				title = txt_locale.Text;
			alert.SetTitle((title));
			alert.SetView(et);
			alert.SetMessage(Activity.Resources.GetString(Resource.String.domindirizzoip_message));

			alert.SetPositiveButton(Activity.Resources.GetString(Resource.String.btn_conferma), (senderAlert, args) => {
				Connect(type, et.Text);
			});

			alert.SetNegativeButton(Activity.Resources.GetString(Resource.String.btn_annulla), (senderAlert, args) => {
				//nothing to do
			});

			alert.Show();
			et.RequestFocus();
		}

		/// <summary>
		/// The typed address is saved before connecting, so it becomes the default the next time
		/// the dialog opens. This happens whether or not the connection succeeds.
		/// </summary>
		public void Connect(int type, string ip_address)
		{
			setIPAddressByType(type, ip_address);
			if (type == DeviceType.Domotica) //DOMOTICA
			{
				ConnectionSupport.doConnect(Loading, ip_address, Activity, type);
			}
            else if(type == DeviceType.Antifurto)
            {
                ConnectionSupport.doConnect(Loading, ip_address, Activity, type);
            }
            else if (type == DeviceType.Locale) //LOCALIZZAZIONE
			{

                // The flag is armed before subscribing and before starting the timer, so whichever
                // of the reply handler or the timer runs first finds it set to 1.
                presenzaInAttesa = 1;
                aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf += myMessageReceived_iot_VerifyPresenceOf;

                Activity.RunOnUiThread(() =>
                {
                    GlobalValues.ShowWait(Resources.GetString(Resource.String.txt_connecting));
                });

                // Connecting runs off the UI thread. The timer is started before ConnectEvent so a
                // hanging connection still ends in the timer's fallback. If ConnectEvent returns
                // false, the timer keeps running and timer_VerifyPresenceOf opens the stored
                // address after two seconds.
                new Thread(() =>
                {
                    timerAVEIoT.Start();

                    if (aveiot.ConnectEvent(ip_address, 2000))
                    {
                        // On success, stopping and restarting the timer gives the presence query
                        // its own two-second window, measured from the moment it is sent rather
                        // than from the start of the connection.
                        timerAVEIoT.Stop();

                        //start
                        timerAVEIoT.Start();
                        aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.router));
                    }
                }).Start();
            }
		}

		/// <summary>
		/// Returns the stored address for the type, or GlobalValues' default when nothing is stored
		/// yet. Unknown types return an empty string.
		/// </summary>
		public string getIPAddressByType(int type)
		{
			ISharedPreferences prefs =
				Preferences.PreferenceManager.GetDefaultSharedPreferences(Activity);
			var editor = prefs.Edit();

			if (type == DeviceType.Domotica)
				return prefs.GetString("directConnectionDomoticaIp", GlobalValues.directConnectionDomoticaIp);
			else if (type == DeviceType.Antifurto)
				return prefs.GetString("directConnectionAntifurtoIp", GlobalValues.directConnectionAntifurtoIp);
			else if (type == DeviceType.Locale)
				return prefs.GetString("directConnectionLocaleIp", GlobalValues.directConnectionLocaleIp);
			return "";
		}

		/// <summary>
		/// Commit writes synchronously. For an unknown type no key is set, but the empty edit is
		/// still committed.
		/// </summary>
		public void setIPAddressByType(int type, string ipaddress)
		{
			ISharedPreferences prefs =
				Preferences.PreferenceManager.GetDefaultSharedPreferences(Activity);
			var editor = prefs.Edit();

			if (type == DeviceType.Domotica)
				editor.PutString("directConnectionDomoticaIp", ipaddress);
			else if (type == DeviceType.Antifurto)
                editor.PutString("directConnectionAntifurtoIp", ipaddress);
			else if (type == DeviceType.Locale)
				editor.PutString("directConnectionLocaleIp", ipaddress);
			editor.Commit();
		}

		/// <summary>
		/// Requires Wi-Fi, then shows the wait overlay with its cancel button and starts the search
		/// on a new thread. Cancelling only sets threadSearch to null and hides the wait. The
		/// blocking search keeps running, but when it finishes it sees it is no longer the current
		/// thread and returns without touching the UI.
		/// </summary>
		public void SearchIOT()
		{
			var connectionProfiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
			if (!connectionProfiles.Contains(ConnectionProfile.WiFi))
			{
				ErroreWifiNonTrovate();
				return;
			}

			Activity.RunOnUiThread(() =>
			{
				GlobalValues.ShowWait(Resources.GetString(Resource.String.txt_connecting));

				Button btnAnullaImportazione = GlobalValues.mainVC.GetCancelButton();
				if (btnAnullaImportazione != null)
				{
					btnAnullaImportazione.Visibility = ViewStates.Visible;
					btnAnullaImportazione.Click += (a, b) =>
					{

						threadSearch = null; GlobalValues.HideWait();
					};
				}
			});

			threadSearch = new Thread(() =>
			{
				try
				{
					// Sends the text "ALL" to AveIOT's search group and blocks until the receive
					// loop ends, which takes at least five seconds.
					impianti = sendUDPMulticastMessageAndWaitResponse(AveIOT.SearchGroup.Address.ToString(), AveIOT.SearchGroup.Port, "ALL");
					if (threadSearch != Thread.CurrentThread) return;
					if (impianti.Count > 0)
					{
						Activity.RunOnUiThread(() =>
						{
							GlobalValues.HideWait();
							DisplayIOTImpianti();
						});
					}
					else
					{
                        Activity.RunOnUiThread(() =>
						{
							GlobalValues.HideWait();
							ErroreImpiantiNonTrovati();
						});

					}
				}
				catch (ThreadAbortException ex)
				{
					Activity.RunOnUiThread(() =>
					{
						GlobalValues.HideWait();
					});
				}
			});
			threadSearch.Start();
		}

		/*
            Send the search message to the multicast group and collect replies until no answer arrives within 5 seconds or the socket fails.
            Return plant name, IP address and MAC address of every plant that replied.
        */
		static List<UDPReponse> sendUDPMulticastMessageAndWaitResponse(String multicastaddress, int remotePort, string textToSend)
		{
			AVEDominaPlus aveDominaPlus = new AVEDominaPlus();

			UdpClient client = new UdpClient();
			// The five-second timeout applies to each Receive call, so every reply restarts the
			// wait. For example, replies at one and three seconds end the loop at about eight
			// seconds with two entries.
			client.Client.ReceiveTimeout = 5000;

			IPEndPoint destination_group = new IPEndPoint(IPAddress.Parse(multicastaddress), remotePort);

			/* Send "PDU" */
			List<UDPReponse> res = new List<UDPReponse>();
			UTF8Encoding encoding = new UTF8Encoding();
			var sendbytes = encoding.GetBytes(textToSend);
			try
			{
				client.Send(sendbytes, sendbytes.Length, destination_group);
				Console.WriteLine("SENT " + textToSend + "USING OUTGOING UDP PORT " + ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString());

				bool socket_timed_out = false;
				bool imhere_exit = false;
				do
				{
					try
					{
						IPEndPoint source_group = new IPEndPoint(IPAddress.Any, 0);
						byte[] receivebytes;
						receivebytes = client.Receive(ref source_group);

						string retdata = encoding.GetString(receivebytes);

						Console.WriteLine("\nReceived: " + retdata + " from " + source_group.Address);
						// This flag only picks which log line is printed when the timeout ends the
						// loop.
						imhere_exit = true;
						/* Try to extract AVEBus PDU and Source Mac Address from IMHERE response. */

						bool hasRouter = false;
						// The reply counts as a router when the mesh device parsed from the reply
						// text equals IotPlant.router.
						if (aveDominaPlus.UDPListener_getMeshDeviceFromUdpReply(retdata) == IotPlant.router)
						{
							hasRouter = true;
						}
						else if (aveDominaPlus.UDPListener_getMeshDeviceFromUdpReply(retdata) == IotPlant.router)
						{
							hasRouter = false;
						}



						UDPReponse reply = new UDPReponse();
						reply.ip_address = source_group.Address.ToString();
						reply.mac = aveDominaPlus.UDPListener_getMacAddressFromUdpReply(retdata);
						reply.nome = aveDominaPlus.UDPListener_getPlantNameFromUdpReply(retdata);
						reply.isRouter = hasRouter;

						res.Add(reply);
					}
					catch (SocketException e)
					{
						// Any socket error, not only a timeout, ends the loop. Replies collected
						// before the error are still returned.
						socket_timed_out = true;
						if (e.SocketErrorCode == SocketError.TimedOut)
						{
							if (!imhere_exit)
							{
								Console.WriteLine("UDP RX Timeout Exceed with no answer.");
							}
							else
							{
								Console.WriteLine("UDP RX. Stopping waiting further answers.");
							}
						}
					}
				}
				while (!socket_timed_out);

			}
			catch (Exception e)
			{

			}
			client.Close();
			return res;
		}

		private void ErroreImpiantiNonTrovati()
		{
			Activity.RunOnUiThread(() =>
			{
				Toast.MakeText(GlobalValues.mainVC, Resource.String.txt_noimpiantiTrovati, ToastLength.Long).Show();
			});
		}

		/// <summary>
		/// Builds the result dialog around a RecyclerView. This fragment is the adapter's click and
		/// long-click listener, and the dialog is kept in dialogListIOTImpianti so OnClickItem can
		/// dismiss it.
		/// </summary>
		private Task<bool> DisplayIOTImpianti()
		{
			TaskCompletionSource<bool> fragmentafinito = new TaskCompletionSource<bool>();

			var view = base.LayoutInflater.Inflate(Resource.Layout.addressbook_layout, null);
			LinearLayoutManager layoutManager = new LinearLayoutManager(Activity);
			ImpiantoIOTAdapter adapter = new ImpiantoIOTAdapter(impianti, this, this);

			using (var builder = new AlertDialog.Builder(GlobalValues.mainVC))
			{
				builder.SetTitle(Resources.GetString(Resource.String.txt_ImpiantiTrovati));
				builder.SetMessage(Resources.GetString(Resource.String.txt_SeleziionaDaRubrica));
				builder.SetView(view);
				builder.SetNegativeButton(Resources.GetString(Resource.String.btn_indietro), (s, a) =>
				{
                    //nothing to do
                });
				dialogListIOTImpianti = builder.Create();
			}

			RecyclerView recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerViewImpiantiIOT);
			recyclerView.SetAdapter(adapter);
			recyclerView.SetLayoutManager(layoutManager);
			dialogListIOTImpianti.Show();
			adapter.NotifyDataSetChanged();
			return fragmentafinito.Task;
		}

		/// <summary>
		/// Tag is the position in impianti. A plant whose MAC is not already among
		/// GlobalValues.ramDevices gets the save-or-open prompt; a known one is opened at once.
		/// </summary>
		public void OnClickItem(int Tag)
		{
			UDPReponse aggiunto = impianti[Tag];
			if (dialogListIOTImpianti != null)
				dialogListIOTImpianti.Dismiss();

			if (CheckSeSalvareImpianto(aggiunto))
			{
				RichiestaSalvaLocale(aggiunto);
			}
			else
			{
				ApriImpianto(aggiunto.ip_address);
			}
		}
		public void OnLongClickItem(int Tag){
		}

		/// <summary>
		/// With no address, falls back to the stored localisation address. Each call opens the
		/// plant with a fresh, empty CookieContainer on the UI thread.
		/// </summary>
		private void ApriImpianto(string ip_address = null)
		{
			Activity.RunOnUiThread(() =>
			{
				if (ip_address == null)
					ip_address = getIPAddressByType(DeviceType.Locale);

				ConnectionSupport.doConnectLocale(ip_address, new CookieContainer(), Activity);
			});
		}

		/// <summary>
		/// Returns false as soon as any loaded device has the same MAC address. An empty device
		/// list yields true.
		/// </summary>
		private bool CheckSeSalvareImpianto(UDPReponse impianto)
		{
			bool canSave = true;
			foreach (deviceInfo device in GlobalValues.ramDevices)
			{
				if (device.MACAddress == impianto.mac)
					canSave = false;
			}
			return canSave;
		}

		/// <summary>
		/// The positive button only opens the plant. The negative button stores it in the IoT book
		/// and then opens it.
		/// </summary>
		private void RichiestaSalvaLocale(UDPReponse impianto)
		{
			Activity.RunOnUiThread(() =>
			{
				AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(GlobalValues.mainVC)
				   .SetTitle(Resources.GetString(Resource.String.controllerNuovo))
				   .SetMessage(Resources.GetString(Resource.String.vuoisalvareimpianto_message))
				   .SetPositiveButton(Resources.GetString(Resource.String.ApriImpianto), (senderAlert, args) =>
				   {
					   ApriImpianto(impianto.ip_address);
				   })
				   .SetNegativeButton(Resources.GetString(Resource.String.memorizzaeapri_impianto), (senderAlert, args) =>
				   {
					   SaveLocale(impianto);
					   ApriImpianto(impianto.ip_address);
				   });
				Dialog dialog = dialogBuilder.Create();
				dialog.Show();
			});
		}

		/// <summary>
		/// Loads the whole IoT book, appends the new entry, and saves the full list back. Wi-Fi
		/// credentials and mesh id are left null, and the entry is marked to be sent to the cloud.
		/// </summary>
		private void SaveLocale(UDPReponse impianto)
		{
			List<deviceInfoIOT> iotlist = AddressBookManager.GetIOTBook();

			deviceInfoIOT aggiunto = new deviceInfoIOT();
			aggiunto.Ssid = null;
			aggiunto.Pwd = null;
			aggiunto.MeshID = null;
			aggiunto.RNMac = impianto.mac;
			aggiunto.IpAddress = impianto.ip_address;
			aggiunto.HasRouter = impianto.isRouter;
			aggiunto.mustSendToCloud = true;
			aggiunto.NomeImpianto = impianto.nome;
			iotlist.Add(aggiunto);

			AddressBookManager.SaveIOTBook(iotlist);
		}

		protected void timer_VerifyPresenceOf(object sender, ElapsedEventArgs e)
        {
			// Setting the flag to 0 and reading the old value in one step means that a reply which
			// already handled the attempt makes the timer do nothing. Otherwise the timer tears
			// down the connection and opens the stored address.
			if (Interlocked.Exchange(ref presenzaInAttesa, 0) == 0) return;
			Disconnetti();
			ApriImpianto();

        }

		private void myMessageReceived_iot_VerifyPresenceOf(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_VerifyPresenceOf e)
		{
			// Uses the same atomic guard as the timer, so a reply arriving after the timeout is
			// ignored.
			if (Interlocked.Exchange(ref presenzaInAttesa, 0) == 0) return;
			Disconnetti();

			// Only a router reply is checked against the IoT book by its MAC. An unknown router
			// triggers the save prompt with a fixed plant name, while a known one opens the
			// reported address. Any other destination falls back to the stored address.
			if (e.dest == MeshDevice.router)
			{

				UDPReponse aggiunto = new UDPReponse();
				aggiunto.mac = e.macAddr;
				aggiunto.ip_address = e.ipAddr;
				aggiunto.isRouter = true;
				aggiunto.nome = "AVE IoT Plant";

				List<deviceInfoIOT> iotlist = AddressBookManager.GetIOTBook();
				deviceInfoIOT trovato = iotlist.Find(x => x.RNMac == e.macAddr);

				if (trovato == null)
				{
					RichiestaSalvaLocale(aggiunto);
				}
				else
				{
					ApriImpianto(aggiunto.ip_address);
				}
			}
            else
            {
                ApriImpianto();
            }
		}

		/// <summary>
		/// Stops the timer and removes the event subscription before disconnecting, so a later
		/// reply or elapse cannot re-enter the handlers. Every localisation attempt must reach this
		/// method exactly once to balance the subscription made in Connect.
		/// </summary>
		private void Disconnetti()
		{
			timerAVEIoT.Stop();
			aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf -= myMessageReceived_iot_VerifyPresenceOf;
			aveiot.Disconnect();

			GlobalValues.HideWait();
		}
	}
}
