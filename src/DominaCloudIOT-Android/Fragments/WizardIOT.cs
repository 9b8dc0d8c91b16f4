/*
 * Runs a multi-screen Android wizard that finds a Wi-Fi IoT access point and, if there is one, a
 * root node. It lists the mesh devices they report, sends each selected device the network name,
 * password and mesh ID, and saves the result as a plant in the local IoT address book. Button
 * handlers and reply events all move the integer STEP forward through GoToNextStep. AlgoritmoNext
 * maps that step, together with the yes/no answers kept in the Par fields, to one IOTView, and
 * Step shows that view while hiding the others. Commands go out through Comandi on the aveiot
 * connection, and replies come back on event handlers that OnCreateView subscribes and
 * OnDestroyView removes. Five System.Timers timers pace retries, presence checks, the device-list
 * timeout, a keep-alive and the queued configuration sends, so most handlers reach the views
 * through RunOnUiThread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using AVEbusSharp.AVEDominaPlus;
using AndroidX.RecyclerView.Widget;
using NetworkLocation.Utility;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Views.Animations;
using Android.Preferences;
using Android.Text;
using dominacloud_ios.ServiceClasses;

namespace DominaCloud.Fragments
{
    /// <summary>
    /// The three listener interfaces let the device and plant adapters call back into
    /// onSelectedDevice, onIdentifyDevice, OnClickItem and OnLongClickItem, which is why this
    /// instance is passed to both adapters in OnCreateView.
    /// </summary>
    public class WizardIOT : AndroidX.Fragment.App.Fragment, iOnClickItemListener,iOnLongClickItemListener,  iOnIdentifyIOTItemListener
    {
        /// <summary>
        /// While false, the help button in the Wi-Fi screen gets no click handler, so the help
        /// overlay is never opened from there.
        /// </summary>
        private bool MOSTRA_HELP = false;

        /// <summary>
        /// The one connection object for the whole wizard; its dominaPlus member builds every
        /// outgoing message and raises the reply events handled further down.
        /// </summary>
        private AveIOT aveiot = new AveIOT();

        /// <summary>
        /// Commands accepted by Comandi. Only VerifyAP and VerifyRN are re-issued by the retry
        /// timer, which reads them back from lastIOTCommand.
        /// </summary>
        public enum IOTCommand
        {
            Connect = 1,
            Disconnect,
            VerifyAP,
            VerifyRN,
            DeviceList,
            ConfirmList,
            Pong,
            IdentifyDevice
        }

        /// <summary>
        /// Screen identifiers passed to Step. Values start at 1 and do not equal the STEP counter;
        /// AlgoritmoNext translates each step into one of these.
        /// </summary>
        public enum IOTView
        {
            ViewWIFI = 1,
            ViewOtherDevice,
            ViewRN,
            ViewListDevice,
            ViewListConfirm,
            ViewRouter,
            ViewSSID,
            ViewFinal,
            ViewImpiantiEsistenti,
            ViewImpiantiPiuDispositivi
        }

        /// <summary>
        /// True when no existing plant reached the constructor or the user picks a new plant. It
        /// selects the branch in AlgoritmoNext and the FixDeviceAs choice for the access point in
        /// Comandi.
        /// </summary>
        private bool ParNuovoImpianto = true;
		/// <summary>
		/// Whether the devices join a home router; the Wi-Fi screen resets it to false for a new
		/// plant until the router screen answers.
		/// </summary>
		private bool ParHasRouter = true;

        /// <summary>
        /// MAC of the access point from a successful VerifyAP reply. It seeds the suggested SSID
        /// and, when no new devices are searched, filters the device list.
        /// </summary>
        private string ParAPID = "";
        /// <summary>
        /// MAC from a successful root-node reply; it is the second MAC the device-list filter
        /// keeps.
        /// </summary>
        private string ParRNID = "";
        /// <summary>
        /// MAC saved as the plant's root node. After configuration it drives the UDP lookup of the
        /// plant's address when a router is present.
        /// </summary>
        private string ParRNMac = "";
        /// <summary>
        /// Address written into the saved plant when a router exists; otherwise SaveImpianto uses
        /// the access point address instead.
        /// </summary>
        private string ParIPAddress = "";

        /// <summary>
        /// Static, so both values outlive a single wizard instance until the Wi-Fi screen resets
        /// them. ParMeshID is generated from the AP MAC; a non-empty ParMeshIDEsistente wins in the
        /// confirm messages and in SaveImpianto for existing plants.
        /// </summary>
        private static string ParMeshID = "";
        private static string ParMeshIDEsistente = "";
        private string ParNomeImpianto = "";

        /// <summary>
        /// Name of the device whose command was sent last; the final screen shows it when
        /// errLastDevice is set.
        /// </summary>
        public string lastDeviceName = "";

        /// <summary>
        /// Last verify command started. The retry timer, DeviceNonTrovato and the root-node timeout
        /// read it to decide which status to update.
        /// </summary>
        private IOTCommand lastIOTCommand;
        private Android.App.AlertDialog dialogWifiSelectedSSID;

		private string ParSSID = "";
		private string ParPWD = "";

        /// <summary>
        /// Untyped list of IoTDevice items filled from device-list replies. The same instance is
        /// held by wizardAdapter, so a change needs ReloadData before it appears on screen.
        /// </summary>
        private ArrayList ParDeviceList = new ArrayList();
        private List<deviceInfoIOT> ParImpiantoEsistenteList = new List<deviceInfoIOT>();
		/// <summary>
		/// Queue of configuration sends, consumed from index 0 by configurazione_Enlapsed. Item1
		/// restarts the timer right after sending instead of waiting for a reply, Item2 is the
		/// progress text, Item3 the percentage, Item4 the encoded message and Item5 the device
		/// name.
		/// </summary>
		private List<Tuple<bool,string, int,byte[],string>> ParArrayConfirmCommand = new List<Tuple<bool, string, int,byte[],string>>();

		/// <summary>
		/// The first two are attempt limits compared in NuovoTentativo; MAX_TENTATIVI_TIMER is
		/// instead the retry timer interval in milliseconds.
		/// </summary>
		private int MAX_TENTATIVI_CONNECT = 2;
		private int MAX_TENTATIVI_VERIFY = 2;
		private int MAX_TENTATIVI_TIMER = 2000;
        
        /// <summary>
        /// Plant passed to the constructor; the Wi-Fi screen reloads all network parameters from it
        /// on every restart.
        /// </summary>
        private deviceInfoIOT deviceEsistente;
		/// <summary>
		/// Answers to the yes/no screens, all starting as yes. AlgoritmoNext branches on them, and
		/// Comandi uses them to decide how an access point is finally fixed.
		/// </summary>
		private bool ParAltroDispositivo = true;
        private bool ParCercaDispositivi = true;
        private bool ParEsistentePiuDispositivi = true;

        /// <summary>
        /// True only while the Wi-Fi or final screen is shown; Step clears it before every screen
        /// change.
        /// </summary>
        public bool canClose;
        /// <summary>
        /// Set when configuration ends because the socket went silent with no commands left, so the
        /// final screen adds a note naming lastDeviceName.
        /// </summary>
        public bool errLastDevice;

        RelativeLayout viewHelp;
        RelativeLayout viewAP;
        RelativeLayout viewWIFI;
        RelativeLayout viewOtherDevice;
        RelativeLayout viewRN;
        RelativeLayout viewListDevice;
        RelativeLayout viewListConfirm;
        RelativeLayout viewRouter;
        RelativeLayout viewSSID;
        RelativeLayout viewPiuDispositivi;
        RelativeLayout viewFinal;
        RelativeLayout viewImpiantiEsistenti;

        private WizardAdapter wizardAdapter;
        private WizardImpiantoEsistenteAdapter wizardImpiantoEsistenteAdapter;

        private LinearLayoutManager mLayoutManager;
        private LinearLayoutManager mLayoutImpiantoEsistenteManager;

        SwipeRefreshLayout refresher;

		LinearLayout viewAPStatus;
		LinearLayout viewRNStatus;
		Button btnVerifyAP;
		Button btnVerifyRN;

        Button btnBack;
        Button btnWIFINext;
        Button btnRNNext;
        Button btnWifiSelect;
      
        TextView lblTitolo;
        TextView lblConfirm;
        TextView lblFinalError;
        TextView lblNumDevice;
        TextView lblNumDeviceCheck;
        TextView lblRN;
        EditText txtSSID;
        EditText txtPWD;
        EditText txtPWDConfirm;
        WebView webView;

		/// <summary>
		/// Shared by the AP and RN verify buttons and by Comandi. The buttons reset the current
		/// count to 0, and NuovoTentativo gives up once it reaches the maximum.
		/// </summary>
		public int num_tentativo_corrente = 0;
        public int num_tentativo_massimo = 0;		
		/// <summary>
		/// System.Timers timers raise Elapsed on a thread-pool thread, which is why the handlers
		/// touch views only through RunOnUiThread.
		/// </summary>
		public System.Timers.Timer timerTentativo;
		public System.Timers.Timer timerConfigurazione;
		public System.Timers.Timer timerListaDispositivi;
		public System.Timers.Timer timerPong;
		public System.Timers.Timer timerRN;

        // controllo di errore su configurazione dispositivo
        private int CurRetryConfig = 0;
        /// <summary>
        /// The last command taken from the queue. The silent-socket handler puts a copy back at the
        /// front to resend it.
        /// </summary>
        private Tuple<bool, string, int, byte[], string> RetryLastCommand = null;
        /// <summary>
        /// Resends allowed per command. CurRetryConfig returns to 0 after each good confirm reply,
        /// so only consecutive silences on the same command use this budget up.
        /// </summary>
        private int MaxRetryConfig = 5;

        /// <summary>
        /// A null device means a new plant named after NomeImpianto. Otherwise the name comes from
        /// the device and the wizard starts on the existing-plant path.
        /// </summary>
        public WizardIOT(deviceInfoIOT device,string NomeImpianto = "")
		{
			deviceEsistente = device;
            ParNuovoImpianto = (deviceEsistente == null);
			ParNomeImpianto = deviceEsistente == null ? NomeImpianto : deviceEsistente.NomeImpianto;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}


        /// <summary>
        /// Undoes what OnCreateView set up. It stops the timers and removes every reply handler so
        /// late replies cannot touch released views, which means OnCreateView must have created the
        /// timers first. The disconnect runs on a background task and stops the keep-alive timer
        /// too.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            timerTentativo.Stop();
            timerConfigurazione.Stop();
            timerListaDispositivi.Stop();
            timerRN.Stop();
            aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf -= myMessageReceived_iot_VerifyPresenceOf;
            aveiot.dominaPlus.MessageReceived_iot_ConfirmDevice -= myMessageReceived_iot_ConfirmDevice;
            aveiot.dominaPlus.MessageReceived_iot_FixDeviceAs -= myMessageReceived_iot_FixDeviceAs;
            aveiot.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer -= myMessageReceived_iot_GetDeviceListPartialAnswer;
            aveiot.dominaPlus.MessageReceived_iot_NotifyConnNotAvailable -= MessageReceived_iot_NotifyConnNotAvailable;
            aveiot.Handler_SocketMuto -= myMessageReceived_iot_SocketMuto;
            GlobalValues.HideWait();
            System.Threading.Tasks.Task.Run(() => { Disconnetti(); }).ConfigureAwait(false);
        }

        /// <summary>
        /// Subscribes to the reply events before anything can send, reads the AP address, wires
        /// each screen's buttons and creates the timers. Last it calls GoToNextStep, which moves
        /// STEP from -1 to 0 and shows the Wi-Fi screen. The timers must exist before that call,
        /// because the Wi-Fi screen stops timerPong.
        /// </summary>
        public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)		
		{    
            aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf += myMessageReceived_iot_VerifyPresenceOf;
            aveiot.dominaPlus.MessageReceived_iot_ConfirmDevice += myMessageReceived_iot_ConfirmDevice;
            aveiot.dominaPlus.MessageReceived_iot_FixDeviceAs += myMessageReceived_iot_FixDeviceAs;
            aveiot.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer += myMessageReceived_iot_GetDeviceListPartialAnswer;
            aveiot.dominaPlus.MessageReceived_iot_NotifyConnNotAvailable += MessageReceived_iot_NotifyConnNotAvailable;
            aveiot.Handler_SocketMuto += myMessageReceived_iot_SocketMuto;
            ParIPAddress = aveiot.AVEIotAPIPAddress.TrimEnd();

            Android.Views.View view = inflater.Inflate(Resource.Layout.fragment_WizardIOT, container, false);
            lblTitolo = view.FindViewById<TextView>(Resource.Id.lblTitolo);
            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.rfresher);
            // Pull-to-refresh requests the device list on a background task. The spinner clears as
            // soon as the request is sent; the list fills in later through the partial-answer
            // events.
            refresher.Refresh += delegate (object sender, EventArgs e)
            {
                Task.Factory.StartNew(() =>
                {
                    // faccio qualcosa che richiede tempo..
                    Comandi(IOTCommand.DeviceList);
                    Activity.RunOnUiThread(() =>
                    {
                        refresher.Refreshing = false;
                    });
                });
            };

            // **************** BOTTONI COMUNI **********************
            viewAP = view.FindViewById<RelativeLayout>(Resource.Id.viewAP);

            // Each choice records whether the plant is new and advances one step.
            var btnNuovoImpianto = viewAP.FindViewById<Button>(Resource.Id.btnNuovoImpianto);
            btnNuovoImpianto.Click += delegate
            {
                ParNuovoImpianto = true;
                GoToNextStep();
            };

            var btnImpiantoEsistente = viewAP.FindViewById<Button>(Resource.Id.btnImpiantoEsistente);
            btnImpiantoEsistente.Click += delegate
            {
                ParNuovoImpianto = false;
                GoToNextStep();
            };


            viewWIFI = view.FindViewById<RelativeLayout>(Resource.Id.viewWIFI);

            Button btnHelp = viewWIFI.FindViewById<Button>(Resource.Id.btnHelp);
            if (MOSTRA_HELP)
            {
                btnHelp.Visibility = ViewStates.Visible;
                btnHelp.Click += delegate
                {
                    viewHelp.Visibility = ViewStates.Visible;
                    ToggleHelp(true);
                };
            }


            // Needs a Wi-Fi connection profile; without one a toast is shown and nothing is sent.
            // The old connection is dropped first. The retry timer then issues VerifyAP after
            // MAX_TENTATIVI_TIMER milliseconds and allows MAX_TENTATIVI_VERIFY attempts.
            btnVerifyAP = viewWIFI.FindViewById<Button>(Resource.Id.btnVerifyAP);
            btnVerifyAP.Click += delegate
            {
				var connectionProfiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;

				if (!connectionProfiles.Contains(Xamarin.Essentials.ConnectionProfile.WiFi))
				{
                    ErroreWiFi();
					return;
				}

				GlobalValues.ShowWait(Resources.GetString(Resource.String.wizard_scansione_wifi));
				System.Threading.Tasks.Task.Run(() =>
				{
                    // controllo la presenza del wifi...
					Disconnetti();

					num_tentativo_corrente = 0;
					num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
					lastIOTCommand = IOTCommand.VerifyAP;
					timerTentativo.Start();
				}).ConfigureAwait(false);
            };

			viewAPStatus = viewWIFI.FindViewById<LinearLayout>(Resource.Id.viewAPStatus);

			Button btnImpostazioni = viewWIFI.FindViewById<Button>(Resource.Id.btnImpostazioni);
			btnImpostazioni.Click += delegate
			{
				// Opens the system Wi-Fi settings so the user can join the device's network by
				// hand.
				ContextCompat.StartActivity(Activity, new Intent(Android.Provider.Settings.ActionWifiSettings), null);
			};

            btnWIFINext = viewWIFI.FindViewById<Button>(Resource.Id.btnNext);
            // The tag is "True" only after StatoAccessPoint reported the AP found; "False" or the
            // empty tag set on entering the screen keeps the user here.
            btnWIFINext.Click += delegate
            {
                string stato = (string)btnWIFINext.Tag;
                if (stato == "True")
                {
                    GoToNextStep();
                }
            };



            viewOtherDevice = view.FindViewById<RelativeLayout>(Resource.Id.viewOtherDevice);

            // Records whether more devices than the access point are expected, which picks the
            // long or short branch in AlgoritmoNext.
            var btnOtherDevice = viewOtherDevice.FindViewById<Button>(Resource.Id.btnOtherDevice);
            btnOtherDevice.Click += delegate
            {
                ParAltroDispositivo = true;
                GoToNextStep();
            };
                            
            var btnNoDevice= viewOtherDevice.FindViewById<Button>(Resource.Id.btnNoDevice);
            btnNoDevice.Click += delegate
            {
                ParAltroDispositivo = false;
                GoToNextStep();
            };
            
            viewRN = view.FindViewById<RelativeLayout>(Resource.Id.viewRN);
            lblRN = viewRN.FindViewById<TextView>(Resource.Id.lblRN);
            viewRNStatus = viewRN.FindViewById<LinearLayout>(Resource.Id.viewRNStatus);

			btnVerifyRN = viewRN.FindViewById<Button>(Resource.Id.btnVerifyRN);
			// Unlike the AP check, this keeps the current connection. The retry timer sends
			// VerifyRN after its interval, and timerRN then waits up to 8 s for the reply.
			btnVerifyRN.Click += delegate
			{
				GlobalValues.ShowWait(Resources.GetString(Resource.String.wizard_scansione_rn));
				num_tentativo_corrente = 0;
				num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
				lastIOTCommand = IOTCommand.VerifyRN;
				timerTentativo.Start();
			};

			btnRNNext = viewRN.FindViewById<Button>(Resource.Id.btnNext);
			btnRNNext.Click += delegate
			{
				string stato = (string)btnRNNext.Tag;
				if (stato == "True")					
					GoToNextStep();					
			};

			viewListDevice = view.FindViewById<RelativeLayout>(Resource.Id.viewListDevice);

            var btnAddNew = viewListDevice.FindViewById<Button>(Resource.Id.btnAddNew);
            // With new devices searched, every reported device is listed; otherwise only the AP
            // and RN found earlier are kept.
            btnAddNew.Click += delegate
            {
                ParCercaDispositivi = true;
                GoToNextStep();
            };

            var btnDone = viewListDevice.FindViewById<Button>(Resource.Id.btnDone);
            btnDone.Click += delegate
            {
                ParCercaDispositivi = false;
                GoToNextStep();
            };
            
            viewListConfirm = view.FindViewById<RelativeLayout>(Resource.Id.viewListConfirm);
            var btnConfirm = viewListConfirm.FindViewById<Button>(Resource.Id.btnConfirm);
            // Counts the selected devices. When other devices are expected, at least one must be
            // selected. When new devices are also searched, exactly two selected opens a
            // confirmation dialog, and only its yes button advances.
            btnConfirm.Click += delegate
            {
                int totaledeviceselezionati = 0;

                for (int l = 0; l < ParDeviceList.Count; l++)
                {
                    IoTDevice newDevice = (IoTDevice)ParDeviceList[l];
                    if (newDevice.Selected)
                    {
                        totaledeviceselezionati++;
                    }
                }

                if (totaledeviceselezionati < 1 && ParAltroDispositivo)
                {
                     Toast.MakeText(GlobalValues.mainVC, Resource.String.wizard_nessun_dispositivo_selezionato, ToastLength.Long).Show();
                    return;
                }
                if (ParAltroDispositivo && ParCercaDispositivi && totaledeviceselezionati == 2)
                {
                    DialogoConfermaDevice(Resource.String.wizard_device_selezionati_insufficienti);
                    return;
                }

                GoToNextStep();
            };

            lblConfirm = viewListConfirm.FindViewById<TextView>(Resource.Id.lblNumDevice);
            lblNumDevice = viewListConfirm.FindViewById<TextView>(Resource.Id.lblListNumDevice);
            lblNumDeviceCheck = viewListConfirm.FindViewById<TextView>(Resource.Id.lblListNumDeviceCheck);

            mLayoutManager = new LinearLayoutManager(Activity);
            var mRecyclerView = viewListConfirm.FindViewById<RecyclerView>(Resource.Id.recyclerview);

            // The adapter holds the very ParDeviceList instance, so reply handlers change its data
            // and the next notify call redraws it.
            wizardAdapter = new WizardAdapter(ParDeviceList, this);
            wizardAdapter.RegisterAdapterDataObserver(new MyDataSetWizardObserver());

            mRecyclerView.SetAdapter(wizardAdapter);
            mRecyclerView.SetLayoutManager(mLayoutManager);

            wizardAdapter.notify(Activity, ParDeviceList);


            // ---------- LISTA IMPIANTI ESISTENTI ---------

            mLayoutImpiantoEsistenteManager = new LinearLayoutManager(Activity);

            viewImpiantiEsistenti = view.FindViewById<RelativeLayout>(Resource.Id.viewImpiantiEsistenti);
            var mImpiantiEsistenteRecyclerView = viewImpiantiEsistenti.FindViewById<RecyclerView>(Resource.Id.recyclerviewImpiantiEsistenti);

            // This instance serves as both the click and the long-click listener, so taps select a
            // plant and long presses offer its removal.
            wizardImpiantoEsistenteAdapter = new WizardImpiantoEsistenteAdapter(ParImpiantoEsistenteList, this,this);
            wizardImpiantoEsistenteAdapter.RegisterAdapterDataObserver(new MyDataSetWizardObserver());

            mImpiantiEsistenteRecyclerView.SetAdapter(wizardImpiantoEsistenteAdapter);
            mImpiantiEsistenteRecyclerView.SetLayoutManager(mLayoutImpiantoEsistenteManager);

            wizardImpiantoEsistenteAdapter.notify(Activity, ParImpiantoEsistenteList);


            viewRouter = view.FindViewById<RelativeLayout>(Resource.Id.viewRootNode);
            var btnRouterSI = viewRouter.FindViewById<Button>(Resource.Id.btnRouterSI);
            // Router answer; it decides the SSID screen layout, how the AP is fixed and how the
            // final connection is made.
            btnRouterSI.Click += delegate
            {
                ParHasRouter = true;
                GoToNextStep();
            };

            var btnRouterNO = viewRouter.FindViewById<Button>(Resource.Id.btnRouterNO);
            btnRouterNO.Click += delegate
            {
                ParHasRouter = false;
                GoToNextStep();
            };

            viewPiuDispositivi = view.FindViewById<RelativeLayout>(Resource.Id.viewPiuDispositivi);

            var btnPiuDipositiviSI = viewPiuDispositivi.FindViewById<Button>(Resource.Id.btnPiuDipositiviSI);
            // For existing plants without a router, yes makes Comandi fix the access point as a
            // plain node, no makes it the root node.
            btnPiuDipositiviSI.Click += delegate
            {
                ParEsistentePiuDispositivi = true;
                GoToNextStep();
            };

            var btnPiuDispositiviNO = viewPiuDispositivi.FindViewById<Button>(Resource.Id.btnPiuDispositiviNO);
            btnPiuDispositiviNO.Click += delegate
            {
                ParEsistentePiuDispositivi = false;
                GoToNextStep();
            };

            viewSSID = view.FindViewById<RelativeLayout>(Resource.Id.viewSSID);
            txtSSID = viewSSID.FindViewById<EditText>(Resource.Id.txtSSID);
            txtPWD = viewSSID.FindViewById<EditText>(Resource.Id.txtPWD);
            txtPWDConfirm = viewSSID.FindViewById<EditText>(Resource.Id.txtPWDConfirm);

            var btnPWD = viewSSID.FindViewById<Button>(Resource.Id.btnEYE);
            // The eye buttons keep their shown/hidden state in Tag, starting at 0 for hidden.
            btnPWD.Tag = 0;
            var btnPWDConfirm = viewSSID.FindViewById<Button>(Resource.Id.btnConfirmEYE);
            btnPWDConfirm.Tag = 0;

            btnPWD.Click += delegate
            {
                EyePasswordClicked(btnPWD, txtPWD);
            };

            btnPWDConfirm.Click += delegate
            {
                EyePasswordClicked(btnPWDConfirm, txtPWDConfirm);
            };

            btnWifiSelect = viewSSID.FindViewById<Button>(Resource.Id.btnWifiSelect);
            btnWifiSelect.Click += delegate
            {
                // The network picker needs fine-location permission and a non-empty scan list in
                // Wifi.WiFiNetworks; a null list and an empty list give the same toast.
                bool hasPermissionLocation = ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted;
                if (!hasPermissionLocation)
                {
                    ErrorePermessi();
                    return;
                }
                if (NetworkLocation.Utility.Wifi.WiFiNetworks != null)
                {
                    if (NetworkLocation.Utility.Wifi.WiFiNetworks.Count > 0)
                    {
                        DisplayWifiSSID();
                    }
                    else
                    {
                        ErroreWifiNonTrovate();
                    };
                }
                else
                {
                    ErroreWifiNonTrovate();
                }
            };

            var btnSetWifi = viewSSID.FindViewById<Button>(Resource.Id.btnSetWifi);
            // Validates the form before configuration. SSID must be 1 to 32 characters after
            // trimming and the password 8 to 64, so a 7-character password is refused. The
            // reserved-name check lowercases the untrimmed text, and the password must equal the
            // confirmation after trimming. Comandi(ConfirmList) only starts the queue; the step
            // advances later from the reply handlers.
            btnSetWifi.Click += delegate
            {
                ParSSID = txtSSID.Text.Trim();
                ParPWD = txtPWD.Text.Trim();

                if (ParSSID.Length <= 0 || ParSSID.Length > 32)
                {
                     Toast.MakeText(GlobalValues.mainVC, Resource.String.wizard_ssid_non_valido, ToastLength.Long).Show();
                    return;
                }

                if (ParPWD.Length < 8 || ParPWD.Length > 64)
                {
                     Toast.MakeText(GlobalValues.mainVC, Resource.String.wizard_pwd_non_valida, ToastLength.Long).Show();
                    return;
                }

                if (txtSSID.Text.ToLower() == "ave_iot")
                {
                     Toast.MakeText(GlobalValues.mainVC, Resource.String.wizard_nome_rete_non_valido, ToastLength.Long).Show();
                    return;
                }

                if (ParPWD != txtPWDConfirm.Text.Trim())
                {
                     Toast.MakeText(GlobalValues.mainVC, Resource.String.wizard_pwd_non_combaciano, ToastLength.Long).Show();
                    return;
                }

                GlobalValues.mainVC.DismissKeyboard();
                Comandi(IOTCommand.ConfirmList);
            };

            viewFinal = view.FindViewById<RelativeLayout>(Resource.Id.viewFinal);
            var btnFinalImpostazioni = viewFinal.FindViewById<Button>(Resource.Id.btnFinalImpostazioni);
            btnFinalImpostazioni.Click += delegate
            {
                ContextCompat.StartActivity(Activity, new Intent(Android.Provider.Settings.ActionWifiSettings), null);
            };
            lblFinalError = viewFinal.FindViewById<TextView>(Resource.Id.lblFinalError);

            var btnFinalNO = viewFinal.FindViewById<Button>(Resource.Id.btnFinalNO);
            // Leaves the wizard by clearing the main activity's back stack, without connecting.
            btnFinalNO.Click += delegate
            {
                GlobalValues.mainVC.ClearBackStack();
            };

            //
            // btnFinalSI
            //   Se *non* possiedo un Root Node
            //    eseguo un finaleFase di connessione al dispositivo
            //   Altrimenti
            //    eseguo la connessione al root node
            //

            var btnFinalSI = viewFinal.FindViewById<Button>(Resource.Id.btnFinalSI);
            // Without a router the phone reaches the device at the AP address, so the plant is
            // saved with that address and a local connection opens right away. With a router the
            // address is unknown. A separate thread looks it up by ParRNMac and then either asks
            // to connect to the answer or shows the error label prepared by the final screen.
            btnFinalSI.Click += delegate
            {
				if (!ParHasRouter)
				{
					ParIPAddress = aveiot.AVEIotAPIPAddress.TrimEnd();
					SaveImpianto();

                    // imposto le preferenze con il tipo di collegamento ricevuto
                    // per sncronizzare il sistema della client
                    setIPAddressByType(aveiot.AVEIotAPIPAddress);

                    Connect(aveiot.AVEIotAPIPAddress);
                    GlobalValues.mainVC.ClearBackStack();
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
						GlobalValues.ShowWait(Resources.GetString(Resource.String.wizard_ricerca_ip_in_corso));
					});

                    new Thread(new ThreadStart(() =>
                    {
						// findImpianto runs off the UI thread, so only the RunOnUiThread blocks
						// below touch views.
						UDPReponse rispUdp = AveIOT.findImpianto(ParRNMac);
						if (rispUdp != null)
						{
							ParIPAddress = rispUdp.ip_address.TrimEnd();
							SaveImpianto();

                            // imposto le preferenze con il tipo di collegamento ricevuto
                            // per sncronizzare il sistema della client
                            setIPAddressByType(rispUdp.ip_address);

                            Activity.RunOnUiThread(() =>
                            {
								GlobalValues.HideWait();
								DisplayDialogConfirmImpianto(rispUdp);
							});
						}
						else
						{
							Activity.RunOnUiThread(() =>
							{
								lblFinalError.Visibility = ViewStates.Visible;
								GlobalValues.HideWait();
							});
						}
                    })).Start();
                };
            };

            // Retry timer: each tick stops itself and re-issues the pending verify, and
            // NuovoTentativo restarts it for the next attempt.
            timerTentativo = new System.Timers.Timer();
            timerTentativo.Interval = MAX_TENTATIVI_TIMER;
            timerTentativo.Elapsed += new ElapsedEventHandler(tentativo_Enlapsed);

            // Paces the configuration queue: 4 s after each start, one queued command is sent.
            timerConfigurazione = new System.Timers.Timer();
            timerConfigurazione.Interval = 4000;
            timerConfigurazione.Elapsed += new ElapsedEventHandler(configurazione_Enlapsed);

            timerListaDispositivi = new System.Timers.Timer();
            timerListaDispositivi.Interval = 20000; // attesa massima... 8s + 8s di scansione + 4s di buffer 20000
            timerListaDispositivi.Elapsed += new ElapsedEventHandler(listadispositivi_Enlapsed);

            // Keep-alive started once the AP is found. AutoReset keeps its default of true, so it
            // ticks every 20 s until Disconnetti stops it.
            timerPong = new System.Timers.Timer();
            timerPong.Interval = 20000; // 20s di PING
            timerPong.Elapsed += new ElapsedEventHandler(sendPong_Enlapsed);

            // Wait for the root-node reply; its handler stops it, so it fires only once per start.
            timerRN = new System.Timers.Timer();
            timerRN.Interval = 8000; // 8s attesa PRESENZA RN
            timerRN.Elapsed += new ElapsedEventHandler(sendRN_Enlapsed);

            // inizio il processo
            GoToNextStep();

            return view;
		}

		/// <summary>
		/// Stopping first makes each start produce exactly one attempt. A lastIOTCommand other than
		/// the two verify commands is ignored here, so the retry chain ends.
		/// </summary>
		protected void tentativo_Enlapsed(object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("TENTATIVO: " + lastIOTCommand.ToString());
			timerTentativo.Stop();

			if (lastIOTCommand == IOTCommand.VerifyAP)
				Comandi(IOTCommand.VerifyAP);
			else if (lastIOTCommand == IOTCommand.VerifyRN)
				Comandi(IOTCommand.VerifyRN);
		}

		/// <summary>
		/// Sends the front command, remembers it for a resend, and removes it from the queue.
		/// Unless Item1 asks to continue at once, the next send waits for
		/// myMessageReceived_iot_ConfirmDevice to restart this timer. Every tuple built in Comandi
		/// has Item1 false. An empty queue does nothing.
		/// </summary>
		protected void configurazione_Enlapsed(object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("LANCIA COMANDO CONFIG: " + ParArrayConfirmCommand.Count.ToString());
			timerConfigurazione.Stop();
			if (ParArrayConfirmCommand.Count > 0)
			{
				GlobalValues.WaitingMessage(ParArrayConfirmCommand[0].Item2, ParArrayConfirmCommand[0].Item3);
				aveiot.CallEvent(ParArrayConfirmCommand[0].Item4);
                lastDeviceName = ParArrayConfirmCommand[0].Item5;
				bool attendi = ParArrayConfirmCommand[0].Item1;

                // memorizzo il comando per un eventuale retry...
                List<Tuple<bool, string, int, byte[], string>> LastCommand = ParArrayConfirmCommand.ToList();
                // Tuples are immutable and only the reference is kept, so removing the entry below
                // leaves this copy intact for a resend.
                RetryLastCommand = LastCommand[0];

				ParArrayConfirmCommand.RemoveAt(0);
				if (attendi)
					timerConfigurazione.Start();
			}
		}

		/// <summary>
		/// Upper bound on the device-list wait: if no END reply arrives within 20 s, the wait
		/// indicator is hidden and whatever arrived is shown.
		/// </summary>
		protected void listadispositivi_Enlapsed(object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("forza chiusura lista dispositivi waiting");
			timerListaDispositivi.Stop();
			GlobalValues.HideWait();

			ReloadData();
		}

		/// <summary>
		/// Each keep-alive tick goes through Comandi, which also checks the connection first, so a
		/// dropped link enters the retry path from here.
		/// </summary>
		protected void sendPong_Enlapsed(object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("PONG");
			Comandi(IOTCommand.Pong);
		}

		/// <summary>
		/// No root-node reply within 8 s. The status changes only if lastIOTCommand is still
		/// VerifyRN, since the user may have started another check meanwhile.
		/// </summary>
		protected void sendRN_Enlapsed(object sender, ElapsedEventArgs e)
		{
			timerRN.Stop();
			Console.WriteLine("RN NO REPLY");

            Activity.RunOnUiThread(() =>
            {
                if (lastIOTCommand == IOTCommand.VerifyRN)
                {
                    GlobalValues.HideWait();
                    StatoRootNode(false);
                }
            });
		}


		/// <summary>
		/// Tag holds 0 while the text is hidden and 1 while shown; each click flips the tag, the
		/// icon and the transformation together.
		/// </summary>
		private void EyePasswordClicked(Button btn, EditText txt)
		{
			if ((int)btn.Tag == 0)
			{
				btn.Tag = 1;
				btn.SetBackgroundResource(Resource.Drawable.eyeb);
				txt.TransformationMethod = new Android.Text.Method.HideReturnsTransformationMethod();
			}
			else
			{
				btn.Tag = 0;
				btn.SetBackgroundResource(Resource.Drawable.eyea);
				txt.TransformationMethod = new Android.Text.Method.PasswordTransformationMethod();
			}
		}

		/// <summary>
		/// Called by NuovoTentativo when attempts run out. A failed AP check also drops the
		/// connection before showing the not-found status.
		/// </summary>
		private void DeviceNonTrovato()
		{
            Activity.RunOnUiThread(() =>
            {
                // faccio la verifica del tipo di device...
                if (lastIOTCommand == IOTCommand.VerifyAP)
				{
                    Disconnetti();
                    StatoAccessPoint(false, null, null);
				}
                else if (lastIOTCommand == IOTCommand.VerifyRN)
				{
                    StatoRootNode(false);
				}
			});
		}

        /// <summary>
        /// Stops the silent-socket watch so no more resends fire. On OK, STEP is set to -1 so
        /// GoToNextStep lands on step 0; that screen resets the wizard state and restarts from the
        /// Wi-Fi check.
        /// </summary>
        void ErroreSettaggioDevice(int resource)
        {
            aveiot.EnableCheckMuto(false);

            GlobalValues.HideWait();
            Activity.RunOnUiThread(() =>
            {
				var alertbuilder = new Android.App.AlertDialog.Builder(Activity);
                alertbuilder.SetTitle("Attenzione");
                alertbuilder.SetMessage(Activity.Resources.GetString(resource) + "\nE' necessario ricominciare la configurazione dei device.");
                alertbuilder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    STEP = -1;
                    GoToNextStep();
                });
                alertbuilder.Show();
            });
        }

        /// <summary>
        /// Yes advances one step; No closes the dialog and leaves the user on the current screen.
        /// </summary>
        void DialogoConfermaDevice(int resource)
        {
            Activity.RunOnUiThread(() =>
            {
				var alertbuilder = new Android.App.AlertDialog.Builder(Activity);
                alertbuilder.SetTitle(Activity.Resources.GetString(Resource.String.attenzione));
                alertbuilder.SetMessage(Activity.Resources.GetString(resource));
                alertbuilder.SetPositiveButton(Activity.Resources.GetString(Resource.String.si), (senderAlert, args) =>
                {
                    GoToNextStep();
                });
                alertbuilder.SetNegativeButton(Activity.Resources.GetString(Resource.String.no), (senderAlert, args) =>
                {
                    
                });
                alertbuilder.Show();
            });
        }

		/// <summary>
		/// These three helpers only show a toast on the UI thread, so they can be called from
		/// background tasks.
		/// </summary>
		void ErroreWifiNonTrovate()
		{
			Activity.RunOnUiThread(() =>
			{
				Toast.MakeText(GlobalValues.mainVC, Resource.String.err_wifi_list, ToastLength.Long).Show();
			});
		}

        void ErrorePermessi()
        {
            Activity.RunOnUiThread(() =>
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.err_permissions, ToastLength.Long).Show();                
            });
        }

        void ErroreWiFi()
        {
            Activity.RunOnUiThread(() =>
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.err_wifi_connection, ToastLength.Long).Show();
            });
        }

		/// <summary>
		/// Green when found, with ParAPID underneath. Otherwise orange, and the text depends on
		/// which argument is set: an IP list from a connection-not-available event takes precedence
		/// over a MAC from a negative presence reply, and with neither the text reads not found.
		/// The Next tag becomes "True" or "False" through bool.ToString.
		/// </summary>
		public void StatoAccessPoint(bool trovato, string MACAddress, List<string> ip_address)
		{
			Activity.RunOnUiThread(() =>
			{
				viewAPStatus.Visibility = ViewStates.Visible;
				btnVerifyAP.Visibility = ViewStates.Gone;

				TextView vsLable = viewAPStatus.FindViewById<TextView>(Resource.Id.lblVerifyStatus);
				TextView vsSublabel = viewAPStatus.FindViewById<TextView>(Resource.Id.lblVerifySubStatus);
				ImageView vsImage = viewAPStatus.FindViewById<ImageView>(Resource.Id.imgVerifyStatus);

				if (trovato)
				{
					vsLable.SetTextColor(Android.Graphics.Color.Green);
					vsImage.SetBackgroundColor(Android.Graphics.Color.Green);
					vsSublabel.SetTextColor(Android.Graphics.Color.Green);

					vsLable.Text = Resources.GetString(Resource.String.wizard_ap_found);
					btnVerifyAP.Visibility = ViewStates.Gone;

					vsSublabel.Text = "(" + ParAPID + ")";
					vsSublabel.Visibility = ViewStates.Visible;
				}
				else
				{
					vsLable.SetTextColor(Android.Graphics.Color.Orange);
					vsImage.SetBackgroundColor(Android.Graphics.Color.Orange);
					vsSublabel.SetTextColor(Android.Graphics.Color.Orange);

					if (ip_address != null)
					{
						vsLable.Text = Resources.GetString(Resource.String.wizard_ap_conn_not_available);
						vsSublabel.Text = "(" + string.Join(",", ip_address) + ")";
						vsSublabel.Visibility = ViewStates.Visible;
					}
					else if (MACAddress != null)
					{
						vsLable.Text = Resources.GetString(Resource.String.wizard_ap_busy);
						vsSublabel.Text = "(" + MACAddress + ")";
						vsSublabel.Visibility = ViewStates.Visible;
					}
					else
					{
						vsLable.Text = Resources.GetString(Resource.String.wizard_ap_no_found);
						vsSublabel.Text = "";
						vsSublabel.Visibility = ViewStates.Gone;
					}

					btnVerifyAP.Visibility = ViewStates.Visible;
				}
				btnWIFINext.Tag = trovato.ToString();
				SetNextButtonColor(btnWIFINext);
			});
		}

		/// <summary>
		/// Same pattern as the AP status, with a single not-found text and ParRNID shown on
		/// success.
		/// </summary>
		public void StatoRootNode(bool trovato)
		{
			Activity.RunOnUiThread(() =>
			{
				viewRNStatus.Visibility = ViewStates.Visible;
				btnVerifyRN.Visibility = ViewStates.Gone;

				TextView vsLable = viewRNStatus.FindViewById<TextView>(Resource.Id.lblVerifyStatus);
				TextView vsSublabel = viewRNStatus.FindViewById<TextView>(Resource.Id.lblVerifySubStatus);
				ImageView vsImage = viewRNStatus.FindViewById<ImageView>(Resource.Id.imgVerifyStatus);

				if (trovato)
				{
					vsLable.SetTextColor(Android.Graphics.Color.Green);
					vsImage.SetBackgroundColor(Android.Graphics.Color.Green);
					vsSublabel.SetTextColor(Android.Graphics.Color.Green);

					vsLable.Text = Resources.GetString(Resource.String.wizard_rootnode_found);
					btnVerifyRN.Visibility = ViewStates.Gone;
					vsSublabel.Text = "(" + ParRNID + ")";
					vsSublabel.Visibility = ViewStates.Visible;
				}
				else
				{
					vsLable.SetTextColor(Android.Graphics.Color.Orange);
					vsImage.SetBackgroundColor(Android.Graphics.Color.Orange);

					vsLable.Text = Resources.GetString(Resource.String.wizard_rootnode_no_found);
					btnVerifyRN.Visibility = ViewStates.Visible;
					vsSublabel.Text = "";
					vsSublabel.Visibility = ViewStates.Gone;
				}
				btnRNNext.Tag = trovato.ToString();
				SetNextButtonColor(btnRNNext);
			});
		}


		/// <summary>
		/// Any tag other than "True", including the empty one set on entering a screen, shows the
		/// red-orange button.
		/// </summary>
		public void SetNextButtonColor(Button button)
		{
			if ((string)button.Tag == "True")
			{
				button.SetBackgroundResource(Resource.Drawable.circle_button_green);
			}
			else
			{
				button.SetBackgroundResource(Resource.Drawable.circle_button_redorange);
			}
		}

		/// <summary>
		/// Redraws the device list and labels on the UI thread, and hides Confirm while the list is
		/// empty.
		/// </summary>
		private void ReloadData()
		{
			Activity.RunOnUiThread(() =>
			{
				wizardAdapter.notify(Activity, ParDeviceList);
				LabelConfirm();

                var btnConfirm = viewListConfirm.FindViewById<Button>(Resource.Id.btnConfirm);
                if (ParDeviceList.Count == 0)
                {
					btnConfirm.Visibility = ViewStates.Gone;
				}
                else
                {
					btnConfirm.Visibility = ViewStates.Visible;
				}
			});
		}

        /// <summary>
        /// Rebuilds the list from the address book in its stored order; OnClickItem and
        /// DisplayRimuoviImpianto index that same order.
        /// </summary>
        private void ReloadDataImpiantiEsistenti()
        {
            Activity.RunOnUiThread(() =>
            {
                ParImpiantoEsistenteList.Clear();

                foreach(deviceInfoIOT device in AddressBookManager.GetIOTBook())
                {
                    ParImpiantoEsistenteList.Add(device);
                }

                wizardImpiantoEsistenteAdapter.notify(Activity, ParImpiantoEsistenteList);
            });
        }

		/// <summary>
		/// Counting runs on the calling thread; only the label update goes to the UI thread.
		/// </summary>
		void CountDevice()
		{
			int count = 0;

			foreach (IoTDevice device in ParDeviceList)
			{
				if (device.Selected)
					count++;
			}

			Activity.RunOnUiThread(() =>
			{
                lblNumDeviceCheck.Text = Resources.GetString(Resource.String.wizard_dispositivi_selezionati) + count.ToString();
			});
		}

        /// <summary>
        /// For a new plant the text follows the count. For example, 2 found gives the
        /// several-devices-except-root-node text and 3 or more the general several-devices text.
        /// For an existing plant any non-empty list gives one text.
        /// </summary>
        private void LabelConfirm()
        {
            Activity.RunOnUiThread(() =>
            {
				CountDevice();
                lblNumDevice.Text = Resources.GetString(Resource.String.wizard_dispositivi_trovati) + ParDeviceList.Count.ToString();

				if (ParNuovoImpianto)
                {
                    if (ParDeviceList.Count == 0)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_non_trovata);
                    }
					else if (ParDeviceList.Count == 1)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_solo_dispositivo);
                    }
                    else if (ParDeviceList.Count == 2)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_piu_dispositivi_tranne_rn);
                    }
                    else
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_piu_dispositivi);
                    }
                }
                else
                {
                    if (ParDeviceList.Count == 0)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_non_trovata);
                    }
                    else
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.wizard_lista_esistente);
                    }
                }
            });

		}

		/// <summary>
		/// Starts at -1 so the first GoToNextStep shows step 0; ErroreSettaggioDevice sets it back
		/// to -1 for a restart.
		/// </summary>
		int STEP = -1;
		public void GoToNextStep()
		{
			STEP++;
			AlgoritmoNext(STEP); // stampa la view dalla posizione successiva
		}

		/// <summary>
		/// Clamps at 0 so stepping back from the first screen shows it again.
		/// </summary>
		public void GotoPrevStep()
		{
			STEP--;
			if (STEP < 0)
				STEP = 0;

			AlgoritmoNext(STEP); // stampa la view dalla posizione successiva
		}

      
		/// <summary>
		/// Hides every screen, resets the title and canClose, then shows only the requested one.
		/// All of it runs on the UI thread, so timer and event threads may call it.
		/// </summary>
		public void Step(int step_attuale)
		{
			Activity.RunOnUiThread(() =>
			{
				viewAP.Visibility = ViewStates.Gone;
				viewWIFI.Visibility = ViewStates.Gone;
				viewOtherDevice.Visibility = ViewStates.Gone;
				viewRN.Visibility = ViewStates.Gone;
				viewListDevice.Visibility = ViewStates.Gone;
				viewListConfirm.Visibility = ViewStates.Gone;
				viewRouter.Visibility = ViewStates.Gone;
				viewSSID.Visibility = ViewStates.Gone;
				viewFinal.Visibility = ViewStates.Gone;
                viewPiuDispositivi.Visibility = ViewStates.Gone;
                viewImpiantiEsistenti.Visibility = ViewStates.Gone;

                // reimposto il valore del titolo
                lblTitolo.Text = Resources.GetString(Resource.String.wizard_titolo);
				canClose = false;

				switch (step_attuale)
				{
					// Entering the Wi-Fi screen acts as a full reset. The connection is closed,
					// parameters are reloaded from the constructor's plant or cleared, and the
					// device list, found MACs, retry state and last-device flags are wiped.
					case (int)IOTView.ViewWIFI: // Verifica se colleglata a rete IOT...                        

                        timerPong.Stop();
                        Disconnetti();

                        ParSSID = deviceEsistente != null ? deviceEsistente.Ssid : "";
						ParPWD = deviceEsistente != null ? deviceEsistente.Pwd : "";
                        ParMeshID = deviceEsistente != null ? deviceEsistente.MeshID : "";
                        ParMeshIDEsistente = deviceEsistente != null ? deviceEsistente.MeshID : "";
                        ParIPAddress = deviceEsistente != null ? deviceEsistente.IpAddress : "";
                        ParHasRouter = deviceEsistente != null ? deviceEsistente.HasRouter : false;
                        ParRNMac = deviceEsistente != null ? deviceEsistente.RNMac : "";
                        ParNomeImpianto = deviceEsistente != null ? deviceEsistente.NomeImpianto : ParNomeImpianto;

                        ParDeviceList.Clear();
                        ParAPID = "";
                        ParRNID = "";
                        canClose = true;

                        errLastDevice = false;
                        lastDeviceName = "";
                        CurRetryConfig = 0;
                        RetryLastCommand = null;

                        viewAPStatus.Visibility = ViewStates.Gone;
						btnVerifyAP.Visibility = ViewStates.Visible;

						btnWIFINext.Tag = "";
						SetNextButtonColor(btnWIFINext);

						string testoIOT = "";
                        TextView textViewWifiIOT = viewWIFI.FindViewById<TextView>(Resource.Id.lblWifiIOT);

                        if (ParNuovoImpianto)
                        {
                            testoIOT = string.Format(Resources.GetString(Resource.String.wizard_impianto_nuovo));

                        }
                        else
                        {
							testoIOT = string.Format(Resources.GetString(Resource.String.wizard_impianto_esistente));							
						}
						// The resource text is parsed as HTML, so markup in it is rendered rather
						// than shown.
						textViewWifiIOT.SetText(Html.FromHtml(testoIOT), TextView.BufferType.Spannable);
                        
                        viewWIFI.Visibility = ViewStates.Visible;                        
						break;

					case (int)IOTView.ViewOtherDevice: // Ci sono altri dispositivi?

						viewOtherDevice.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewRN: // Root Node
						viewRNStatus.Visibility = ViewStates.Gone;
						btnVerifyRN.Visibility = ViewStates.Visible;

						string testoRN = string.Format(Resources.GetString(Resource.String.wizard_cerca_rn));
						lblRN.SetText(Html.FromHtml(testoRN), TextView.BufferType.Spannable);

						btnRNNext.Tag = "";
						SetNextButtonColor(btnRNNext);

						viewRN.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewListDevice: // Ci sono altri dispositivi oltre al rootnode da aggiungere?

						viewListDevice.Visibility = ViewStates.Visible;
						break;

					// Entering this screen requests the device list; rows arrive later through
					// myMessageReceived_iot_GetDeviceListPartialAnswer.
					case (int)IOTView.ViewListConfirm:
						Comandi(IOTCommand.DeviceList);
						viewListConfirm.Visibility = ViewStates.Visible;
						break;


					case (int)IOTView.ViewRouter: // Router presente?
						viewRouter.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewSSID:
						TextView lblHelpWifi = viewSSID.FindViewById<TextView>(Resource.Id.lblHelpWifi);
						ImageView imgSSID = viewSSID.FindViewById<ImageView>(Resource.Id.imgSSID);

						// With a router the user types or picks the home network. Without one, the
						// SSID is suggested from the AP MAC: "aa:bb:cc:dd:ee:ff" gives "ee:ff",
						// then "AVE_eeff", then "AVE_EEFF". A ParAPID of five characters or fewer
						// leaves the field empty.
						if (ParHasRouter)
						{
							txtSSID.Text = "";
							txtPWD.Text = "";
							txtPWDConfirm.Text = "";

							lblHelpWifi.SetText(Resource.String.wizard_ssid_help);
							btnWifiSelect.Visibility = ViewStates.Visible;
							imgSSID.SetImageResource(Resource.Drawable.wifi_avevolo);
						}
						else
						{
                            // recupero gli ultimi due elementi dell'indirizzo MAC dell'AP
                            string LastTwoAddr = "";

                            if (ParAPID.Length > 5)
                            {
                                LastTwoAddr = ParAPID.Substring(ParAPID.Length - 5);
                                LastTwoAddr = "AVE_" + LastTwoAddr.Replace(":", "");
                            }

							txtSSID.Text = LastTwoAddr.ToUpper();
							txtPWD.Text = "";
							txtPWDConfirm.Text = "";

							lblHelpWifi.SetText(Resource.String.wizard_noclient_ssid_help);
							imgSSID.SetImageResource(Resource.Drawable.wifi_apvolo);
							btnWifiSelect.Visibility = ViewStates.Gone;
						}

						viewSSID.Visibility = ViewStates.Visible;
						break;

					// Saves the plant and fills the %1$s placeholder of the resource with the
					// quoted SSID. If the last device failed, it appends a note naming it. The
					// error text is prepared but hidden until the router lookup in btnFinalSI
					// fails.
					case (int)IOTView.ViewFinal:
                        timerPong.Stop();

                        // salvo l'impianto...
                        SaveImpianto();

						canClose = true;

						TextView lblFinal = viewFinal.FindViewById<TextView>(Resource.Id.lblFinal);
						string testoFin = string.Format(Resources.GetString(Resource.String.wizard_avvenuta_attivazione_device).Replace("%1$s", "\"" + ParSSID + "\""));

                        if (errLastDevice)
                        {
                            testoFin += "<br/><br/>" + Resources.GetString(Resource.String.wizard_it_was_not_possible_to_activate_xxx_device).Replace("%1$s", lastDeviceName) + "\n";
                        }

						lblFinal.SetText(Html.FromHtml(testoFin), TextView.BufferType.Spannable);
						string errore = Resources.GetString(Resource.String.wizard_errore_conferma_connessione).Replace("%1$s", ParSSID).Replace("%2$s", ParSSID);

						lblFinalError.Text = errore;
						lblFinalError.Visibility = ViewStates.Gone;
						viewFinal.Visibility = ViewStates.Visible;
						break;

                    case (int)IOTView.ViewImpiantiEsistenti:
                        viewImpiantiEsistenti.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewImpiantiPiuDispositivi:
                        viewPiuDispositivi.Visibility = ViewStates.Visible;
                        break;

                }
            });
		}

		/// <summary>
		/// New plant with other devices: 0 Wi-Fi, 1 other devices, 2 RN, 3 list question, 4 confirm
		/// list, 5 router, 6 SSID, 7 final. New plant alone: 0 Wi-Fi, 1 other devices, 2 confirm
		/// list, 3 router, 4 SSID, 5 final. Existing plant: 0 Wi-Fi, 1 confirm list; with a router,
		/// 2 starts configuration and 3 is final, otherwise 2 asks about more devices, 3 configures
		/// and 4 is final. Other steps leave the screen unchanged.
		/// </summary>
		private void AlgoritmoNext(int step_attuale)
		{
			STEP = step_attuale;

			// Imposta il layout .

			if (ParNuovoImpianto)
			{
				// Labels are refreshed before every screen so the confirm list matches the current
				// plant type.
				LabelConfirm();

				switch (STEP)
				{
					case 0: // ViewWIFI
						Step((int)IOTView.ViewWIFI);
						break;
					case 1: // verifica se ci sono altri device
						Step((int)IOTView.ViewOtherDevice);
						break;
					case 2:
						if (ParAltroDispositivo)
						{
							Step((int)IOTView.ViewRN);
						}
						else
						{
							Step((int)IOTView.ViewListConfirm);
						}
						break;
					case 3:
						if (ParAltroDispositivo)
						{
							Step((int)IOTView.ViewListDevice);
						}
						else
						{
							Step((int)IOTView.ViewRouter);
						}
						break;
					case 4:
						if (ParAltroDispositivo)
						{
							Step((int)IOTView.ViewListConfirm);
						}
						else if (ParHasRouter)
						{
							Step((int)IOTView.ViewSSID);
						}
						else
						{ 
							Step((int)IOTView.ViewSSID);
						}
						break;
					case 5:
						if (ParAltroDispositivo)
						{
							Step((int)IOTView.ViewRouter);
						}
						else
						{
							Step((int)IOTView.ViewFinal);
						}
						break;
					case 6:
						if (ParAltroDispositivo)
						{
							if (ParCercaDispositivi)
							{
								Step((int)IOTView.ViewSSID);
							}
							else if (ParHasRouter)
							{
								Step((int)IOTView.ViewSSID);
							}
							else
							{
								Step((int)IOTView.ViewSSID);
							}
						}
						break;
					case 7:
						if (ParAltroDispositivo)
						{
							Step((int)IOTView.ViewFinal);
						}
						break;
				}
			}
			else
			{
				LabelConfirm();

				switch (STEP)
				{
					case 0: // ViewWIFI
						Step((int)IOTView.ViewWIFI);
						break;
					case 1: // lista device
						Step((int)IOTView.ViewListConfirm);
						break;
					case 2: // 
						if (ParHasRouter)
						{
							// The screen stays as it is while configuring; the fix reply's
							// GoToNextStep then moves to step 3.
							Comandi(IOTCommand.ConfirmList); // faccio partire la configurazione
						}
						else
						{
                            Step((int)IOTView.ViewImpiantiPiuDispositivi);
                        }
						break;
					case 3: // 
						if (ParHasRouter)
						{
							Step((int)IOTView.ViewFinal);
						}
						else
						{
							Comandi(IOTCommand.ConfirmList); // faccio partire la configurazione
						}
						break;
                    case 4: 
                        Step((int)IOTView.ViewFinal);
                        break;
                }
			}
		}

		/// <summary>
		/// The keep-alive stops first so no pong goes out on a closed connection.
		/// </summary>
		private void Disconnetti()
		{
			timerPong.Stop();
			aveiot.Disconnect();
		}

		/// <summary>
		/// Every command first ensures a connection, passing 4000 to ConnectEvent. On failure the
		/// connection is reset and the retry path uses the connect limit, without resetting the
		/// current attempt count. A failed send of a verify command also goes through
		/// NuovoTentativo; a failed device-list request only hides the wait.
		/// </summary>
		public void Comandi(IOTCommand comando)
		{
			Console.WriteLine("ATTIVAZIONE COMANDO: " + comando.ToString());

			// verifico l'eventuale connessione
			if (!aveiot.ConnectEvent(null, 4000))
			{
				// verifica l'eventuale connesisone stabilita...
				Disconnetti();

				num_tentativo_massimo = MAX_TENTATIVI_CONNECT;
				NuovoTentativo();
				return;
			}

			switch (comando)
			{
				case IOTCommand.Disconnect:
					{
						Console.WriteLine("Disconnessione");
						aveiot.Disconnect();
					}
					break;

				case IOTCommand.VerifyAP:
					{
						Console.WriteLine("Verifica AP");

						//............. EVENT from API
						if (!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.ACCESS_POINT)))
						{
							NuovoTentativo();
							return;
						}
					}
					break;

				case IOTCommand.VerifyRN:
					{
						Console.WriteLine("Verifica RN");

						// A stale wait from an earlier attempt is stopped, then restarted only
						// after the request was sent.
						timerRN.Stop();

						//............. EVENT from API
						if (!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.ROOT_NODE)))
						{
							NuovoTentativo();
							return;
						}
						else
						{
							timerRN.Start();
						}
					}
					break;


				case IOTCommand.DeviceList:
					{
						Console.WriteLine("DEVICE LIST");
						// Started before sending, so the wait is capped even if no partial answer
						// ever arrives.
						timerListaDispositivi.Start();

						//............. EVENT from API                         
						if (!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_GetDeviceList()))
						{
                            timerListaDispositivi.Stop();

							GlobalValues.HideWait();
						}

					}
					break;

				case IOTCommand.ConfirmList:
					{
						Console.WriteLine("CONFIRM LIST DEI DEVICE");
						GlobalValues.ShowWait(Resources.GetString(Resource.String.wizard_configurazione_device_in_corso));
						// Builds the whole queue first, then starts timerConfigurazione; nothing
						// is sent until its first tick 4 s later.
						GlobalValues.WaitingMessage(Resources.GetString(Resource.String.wizard_configurazione_device_in_corso), 0);

						int corrente = 0;
						int tutti = 0;

						// Configuro i device...
						ParArrayConfirmCommand.Clear();

						// conto i device selezionati...

						for (int l = 0; l < ParDeviceList.Count; l++)
						{
							IoTDevice newDevice = (IoTDevice)ParDeviceList[l];
							if (newDevice.Selected)
							{
								tutti+=1;

                                if (newDevice.Mesh == "AP") tutti++; // l'ap conta per due dal punto di vista della barra... perchè
                                // tu devi mandare il comando e il comando di conferma per l'ap...
							}
						}


						// Pass m picks the mesh text and type: 1 for plain nodes, 2 for the root
						// node, 3 for access points.
						for (int m = 1; m <= 3; m++) // prima faccio i comandi verso i nodi normali e poi verso il root node, perchè 
                                                     // vogilio che il root node sia l'ultimo terminato questo per evitare lo stattus di usi connesisone
                                                     // in quanto chiudendo il rn non riceve i comandi...
						{
							string testoMesh = "N";
							MeshDevice tipoMesh = MeshDevice.DEVICE_NODE;

							if (m == 2)
							{
								testoMesh = "RN";
								tipoMesh = MeshDevice.ROOT_NODE;
							}
							else if (m == 3)
							{
								testoMesh = "AP";
								tipoMesh = MeshDevice.ACCESS_POINT;
							}
                       
							for (int l = 0; l < ParDeviceList.Count; l++)
							{
								IoTDevice newDevice = (IoTDevice)ParDeviceList[l];
								if ((newDevice.Mesh == testoMesh) && newDevice.Selected)
								{
									corrente+=1;
									string MacAddr = "";
									// RN and AP confirms are sent with an empty MAC.
									if (testoMesh == "N") MacAddr = newDevice.Mac.TrimEnd(); // recupero il vero mac che non è uguale a quello mandato dall'AP per via del mesh-id..

									Console.WriteLine("Confirm " + testoMesh);

									string Mesh_ID = ParMeshID;
                                    if (ParMeshIDEsistente.Length > 0) Mesh_ID = ParMeshIDEsistente;

                                    // Continuing the example, the nodes reach 25 and 50, the AP
                                    // confirm 75, and the AP's fix entry is fixed at 100. Integer
                                    // division truncates, so 1 of 3 gives 33.
                                    int percentuale = (100 * corrente) / tutti;
                                    string testoPercentuale = "\n" + percentuale.ToString() + "%";

									var tupla = new Tuple<bool, string, int, byte[], string>(false, Resources.GetString(Resource.String.wizard_configurazione) + testoMesh + " - " + newDevice.Name + " - " + testoPercentuale, percentuale,aveiot.dominaPlus.CreateMessage_IOT_ConfirmDevice(tipoMesh, MacAddr, ParSSID, ParPWD, Mesh_ID, newDevice.Name,newDevice.Addr,newDevice.Uid),newDevice.Name);
                                    ParArrayConfirmCommand.Add(tupla);

                                    // se è un AP devo rifare il comando di conferma e il fix da access point a nodo
                                    if (newDevice.Mesh == "AP")
                                    {
                                        if (ParNuovoImpianto)
                                        {                                            
                                            if (ParAltroDispositivo) // se altri device non fare nulla...
                                            {
                                                if (ParHasRouter) // avevo un router Faccio il FIX come node!
                                                {
                                                    Console.WriteLine("FIX AP as NODE");
                                                    var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + " AP " + GetString(Resource.String.wizard_configurato_come) + " NODO " + newDevice.Name + ": 100%", 100,aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.DEVICE_NODE),newDevice.Name);
                                                    ParArrayConfirmCommand.Add(tuplaj);
                                                }
                                                else
                                                {
                                                    Console.WriteLine("AP REMAIN AP");
                                                    ParRNMac = newDevice.Mac.TrimEnd(); // ne approfitto e salvo...
                                                    var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + "  AP " + GetString(Resource.String.wizard_configurato_come) + " ACCESS_POINT " + newDevice.Name + ": 100%", 100, aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.ACCESS_POINT),newDevice.Name);
                                                    ParArrayConfirmCommand.Add(tuplaj);                                                    
                                                }
                                            }
                                            else
                                            {
                                                if (ParHasRouter)
                                                {
                                                    ParRNMac = newDevice.Mac.TrimEnd(); // ne approfitto e salvo...

                                                    Console.WriteLine("FIX AP as ROOT NODE");
                                                    var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + "  AP " + GetString(Resource.String.wizard_configurato_come) + " ROOT NODE " + newDevice.Name + ": 100%", 100, aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.ROOT_NODE),newDevice.Name);
                                                    ParArrayConfirmCommand.Add(tuplaj);
                                                }
                                                else
                                                {
                                                    Console.WriteLine("AP REMAIN AP");
                                                    ParRNMac = newDevice.Mac.TrimEnd(); // ne approfitto e salvo...
                                                    var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + "  AP " + GetString(Resource.String.wizard_configurato_come) + " ACCESS_POINT " + newDevice.Name + ": 100%", 100, aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.ACCESS_POINT),newDevice.Name);
                                                    ParArrayConfirmCommand.Add(tuplaj);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (ParHasRouter) // avevo un router Faccio il FIX come node!
                                            {
                                                Console.WriteLine("FIX AP as NODE");
                                                var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + "  AP " + GetString(Resource.String.wizard_configurato_come) + " NODO " + newDevice.Name + ": 100%", 100,aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.DEVICE_NODE),newDevice.Name);
                                                ParArrayConfirmCommand.Add(tuplaj);
                                            }
                                            else if (ParEsistentePiuDispositivi) // faccio il comando di node
                                            {
                                                Console.WriteLine("FIX AP as NODE");
                                                var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + " AP " + GetString(Resource.String.wizard_configurato_come) + " NODO " + newDevice.Name + ": 100%", 100,aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.DEVICE_NODE),newDevice.Name);
                                                ParArrayConfirmCommand.Add(tuplaj);
                                            }
                                            else
                                            {
                                                Console.WriteLine("FIX AP as ROOT NODE");
                                                ParRNMac = newDevice.Mac.TrimEnd(); // ne approfitto e salvo...

                                                var tuplaj = new Tuple<bool, string, int, byte[], string>(false, GetString(Resource.String.wizard_correzione) + "  AP " + GetString(Resource.String.wizard_configurato_come) + " ROOT NODE " + newDevice.Name + ": 100%", 100, aveiot.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.ROOT_NODE),newDevice.Name);
                                                ParArrayConfirmCommand.Add(tuplaj);
                                            }
                                        }
                                    }
								}
							}
						}

                        // Enables the silent-socket watch for the queue; it is turned off again on
                        // the fix reply, on an error and when it fires.
                        aveiot.EnableCheckMuto(true);

						timerConfigurazione.Start();
					}
					break;

				case IOTCommand.Pong:
					{
						Console.WriteLine("PONG");
						aveiot.CallEvent(aveiot.dominaPlus.EncapsulateMessage("PONG", ""));
					}
					break;
			}
		}

		void launchConfig()
		{
		}

		/// <summary>
		/// AP success derives the mesh ID, stores the AP MAC and starts the keep-alive; AP failure
		/// reports the device busy with its MAC. A negative root-node reply goes into the retry
		/// path. A node reply only hides the wait.
		/// </summary>
		void myMessageReceived_iot_VerifyPresenceOf(object sender, EventArgs_MessageReceived_iot_VerifyPresenceOf e)
		{
			switch (e.dest)
			{
				case MeshDevice.ACCESS_POINT:
					if (e.result)
					{
						GlobalValues.HideWait();

						ParMeshID = createMeshId(e.macAddr.TrimEnd());
						ParAPID = e.macAddr.TrimEnd();
						StatoAccessPoint(true, e.macAddr, null);

						// inizio a mandare il pong per mantenere attivo l'hotspot
						timerPong.Start();

					}
					else
					{
						GlobalValues.HideWait();
						StatoAccessPoint(false, e.macAddr, null);
					}
					break;

				case MeshDevice.ROOT_NODE:
					timerRN.Stop();

					if (e.result)
					{
						GlobalValues.HideWait();
						ParRNID = e.macAddr.TrimEnd();
						StatoRootNode(true);
					}
					else
					{
						NuovoTentativo();
					}
					break;


				case MeshDevice.DEVICE_NODE:
					{
                        // PROTOCOLLO ERRATO!
                        GlobalValues.HideWait();
					}
					break;
			}
		}

		/// <summary>
		/// Hex time, seconds first, followed by the MAC from index 8, so the MAC needs at least 8
		/// characters. At 10:05:30 with "aa:bb:cc:dd:ee:ff": 30, 5 and 10 become "1e", "05" and
		/// "0a", giving "1e:05:0a:dd:ee:ff".
		/// </summary>
		private string createMeshId(string macAddr)
		{
			DateTime now = DateTime.Now;

			string shour = now.Hour.ToString("x02");
			string smin = now.Minute.ToString("x02");
			string ssec = now.Second.ToString("x02");

			return ssec + ":" + smin + ":" + shour + macAddr.Substring(8);
		}

		/// <summary>
		/// With a limit of 2, the first failure counts 1 and restarts the timer. The second counts
		/// 2, reaches the limit, hides the wait, reports not found and returns false.
		/// </summary>
		public bool NuovoTentativo()
		{
			num_tentativo_corrente++;
			if (num_tentativo_corrente >= num_tentativo_massimo)
			{
				GlobalValues.HideWait();
				DeviceNonTrovato();
				return false;
			}

			timerTentativo.Start();
			return true;
		}

        /// <summary>
        /// The device reported its connection unavailable, so the AP status shows the IP list it
        /// sent.
        /// </summary>
        void MessageReceived_iot_NotifyConnNotAvailable(object sender, EventArgs_MessageReceived_iot_NotifyConnNotAvailable e)
        {
            GlobalValues.HideWait();
            StatoAccessPoint(false, null, e.ip_addresses);
        }

		/// <summary>
		/// Each confirm reply is matched to a list entry by uid. A null reply, an unknown uid or a
		/// negative result restarts the wizard through ErroreSettaggioDevice. A positive result
		/// clears the retry count and restarts the queue timer for the next command.
		/// </summary>
		void myMessageReceived_iot_ConfirmDevice(object sender, EventArgs_MessageReceived_iot_ConfirmDevice e)
		{
			if (e == null)
			{
                ErroreSettaggioDevice(Resource.String.wizard_risposta_errata_da_aveiot);
                return;
            }

			// faccio l'update nella lista corrente...
			Console.WriteLine("CERCO PER : "+ e.uid);

			IoTDevice newDevice = FindDevice(e.uid);

			if (newDevice == null)
			{
                ErroreSettaggioDevice(Resource.String.wizard_errore_risposta_impossibile_attribuire_device);
                return;
            }

			// reinizializzo il contatore degli errori
			CurRetryConfig = 0;

			switch (e.dest)
			{
				case MeshDevice.ACCESS_POINT:
				case MeshDevice.ROOT_NODE:
				case MeshDevice.DEVICE_NODE:
                    if (e.dest == MeshDevice.ROOT_NODE)
                    {
                        // The root node's list MAC is saved so SaveImpianto and the final lookup
                        // use it.
                        ParRNMac = newDevice.Mac.TrimEnd(); // ne approfitto e salvo... utile in caso di un normale refresh dell'impianto
                    }

					Console.WriteLine("CONFIRM " + newDevice.Mesh+":" + e.macAddr + " " + e.mesh_id + " " + e.ssid);
					newDevice.ConfigureStatus = e.result ? 1 : 0;
					Console.WriteLine("Configurazione " + e.name + " " + (newDevice.ConfigureStatus == 1 ? "OK" : "KO"));

					if (newDevice.ConfigureStatus != 1)
					{
                        ErroreSettaggioDevice(Resource.String.wizard_errore_risposta_impossibile_attribuire_device);
                    }
					else
					{
						timerConfigurazione.Start();
					}

					ReloadData();
					break;

				default:
                    // PROTOCOLLO ERRATO!
                    ErroreSettaggioDevice(Resource.String.wizard_rispotsa_insoddisfacente_aveiot);
					break;
			}
		}

        /// <summary>
        /// Uids are compared with trailing whitespace removed on both sides; a null uid or no match
        /// returns null.
        /// </summary>
        public IoTDevice FindDevice(string uid)
        {
            if (uid == null) return null;

            for (int i = 0; i < ParDeviceList.Count; i++)
            {
                if (((IoTDevice)ParDeviceList[i]).Uid.TrimEnd() == uid.TrimEnd()) return (IoTDevice)ParDeviceList[i];
            }
            return null;
        }

		/// <summary>
		/// The silent-socket watch stops before anything else. Any valid reply waits 5 s on the
		/// event thread; success then hides the wait and advances to the next screen, and failure
		/// restarts the wizard.
		/// </summary>
		void myMessageReceived_iot_FixDeviceAs(object sender, EventArgs_MessageReceived_iot_FixDeviceAs e)
		{
            // evita che vengano mandati altri ALLIVE...
           aveiot.EnableCheckMuto(false);

            if (e == null)
			{
                ErroreSettaggioDevice(Resource.String.wizard_risposta_errata_da_aveiot);
				return;
			}

			switch (e.dest)
			{
				case MeshDevice.ACCESS_POINT:
				case MeshDevice.ROOT_NODE:
				case MeshDevice.DEVICE_NODE:
					{
						Thread.Sleep(5000);

						Console.WriteLine("Fix Finale:" + e.result);
						if (e.result)
						{
							GlobalValues.HideWait();
							GoToNextStep();
						}
						else
						{
                            ErroreSettaggioDevice(Resource.String.wizard_errore_risposta_impossibile_attribuire_device);
						}
						break;
					}
				default:
                    // PROTOCOLLO ERRATO!
                    ErroreSettaggioDevice(Resource.String.wizard_rispotsa_insoddisfacente_aveiot);
					break;
			}
		}

		/// <summary>
		/// START clears the list and shows the wait, UPDATE wraps each reported device, and END
		/// stops the timeout; every status redraws the list.
		/// </summary>
		void myMessageReceived_iot_GetDeviceListPartialAnswer(object sender, EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer e)
		{
			Console.WriteLine("RISPOSTA DEVICE LISTA - " + e.status);
			switch (e.status)
			{
				case DeviceListStatus.DEVICE_LIST_STAT_START:
					ParDeviceList.Clear();
					GlobalValues.ShowWait(Resources.GetString(Resource.String.wizard_ricerca_device_in_corso));
					ReloadData();
					break;

				case DeviceListStatus.DEVICE_LIST_STAT_UPDATE:
					{
						// An unknown mesh type keeps "Unk", so the device matches none of the
						// passes in Comandi and is never configured.
						string tipomesh = "Unk";
						switch (e.meshType)
						{
							case MeshDevice.ACCESS_POINT:
								tipomesh = "AP";
								break;
							case MeshDevice.ROOT_NODE:
								tipomesh = "RN";
								break;
							case MeshDevice.DEVICE_NODE:
								tipomesh = "N";
								break;
						}

                        IoTDevice device = new IoTDevice(tipomesh, "LUCE", e.name, e.address, e.macAddr, e.devType, e.uabc,e.uid,e.alive ? "1" : "0", e.fwVer);

						if (ParCercaDispositivi)
						{
                            ParDeviceList.Add(device);
                        }
						else
						{
                            // Without a new-device search, only the AP and RN found earlier are
                            // kept, compared by trimmed MAC.
                            if (e.macAddr.TrimEnd() == ParAPID || e.macAddr.TrimEnd() == ParRNID)
                            {
                                ParDeviceList.Add(device);
                            }                           
						}
                        
						ReloadData();
					}
					break;

				case DeviceListStatus.DEVICE_LIST_STAT_END:
					
                    timerListaDispositivi.Stop();

                    GlobalValues.HideWait();                    
                    
                    ReloadData();
					break;
			}
		}

		/// <summary>
		/// The socket stayed silent during configuration, so the queue timer stops. While resends
		/// remain, the last command goes back to the front. For example, the first silence shows
		/// attempt 1 with its text, and the sixth silence in a row on the same command falls
		/// through.
		/// </summary>
		private void myMessageReceived_iot_SocketMuto(object sender, EventArgs_SocketMuto e)
		{
            aveiot.EnableCheckMuto(false);

			if (timerConfigurazione != null)
				if (timerConfigurazione.Enabled)
					timerConfigurazione.Stop();

            // se c'è un retry in corso devo inserire il primo in coda nell'elenco...
            if (CurRetryConfig < MaxRetryConfig && RetryLastCommand != null)
            {
                                
                // inserisco all'inizio dell'elenco il compito...
                ParArrayConfirmCommand.Insert(0, new Tuple<bool, string, int, byte[], string>(RetryLastCommand.Item1, RetryLastCommand.Item2, RetryLastCommand.Item3, RetryLastCommand.Item4, RetryLastCommand.Item5));
                CurRetryConfig++;
                GlobalValues.WaitingMessage(Resources.GetString(Resource.String.wizard_tentativo_ancora)+CurRetryConfig.ToString()+" - "+(ParArrayConfirmCommand[0].Item2), ParArrayConfirmCommand[0].Item3);
                aveiot.EnableCheckMuto(true);
                timerConfigurazione.Start();
                return;
            }

            // Resends are used up on the last command: the step advances and the final screen
            // names the device that failed.
            if (ParArrayConfirmCommand.Count == 0)
            {
                // ho finito la configurazione... terminata la configurazione continuo
                errLastDevice = true;
                GlobalValues.HideWait();
                GoToNextStep();
                return;
            }

            // se ho dei tentativi errore fatale... ricomincia tutto da capo e avvisa che non hai potuto attivare il device.
            ErroreSettaggioDevice(Resource.String.wizard_errore_gateway);
        }

		/// <summary>
		/// Builds the record from the Par fields. The mesh ID is the generated one for a new plant
		/// and the kept one otherwise; RNMac falls back to the mesh ID when empty. Upload to the
		/// cloud is flagged only for a new plant with a router.
		/// </summary>
		private void SaveImpianto()
		{
			List<deviceInfoIOT> listaImpiantiIOT = AddressBookManager.GetIOTBook();

            deviceInfoIOT newDevice = new deviceInfoIOT();

            newDevice.Ssid = ParSSID;
            newDevice.Pwd = ParPWD;
			newDevice.MeshID = ParNuovoImpianto ? ParMeshID : ParMeshIDEsistente;
            newDevice.RNMac = ParRNMac.Length == 0 ? newDevice.MeshID : ParRNMac; // su iOS è la stessa...  ne approfitto e salvo... utile in caso di un normale refresh dell'impianto...
            newDevice.IpAddress = ParHasRouter ? ParIPAddress : aveiot.AVEIotAPIPAddress.TrimEnd();
            newDevice.HasRouter = ParHasRouter;
            newDevice.mustSendToCloud = (ParNuovoImpianto && newDevice.HasRouter);
            newDevice.NomeImpianto = ParNomeImpianto;

            // First removes at most one entry per key, so a plant matching by mesh ID and another
            // matching by RNMac are both replaced. The new record is appended at the end of the
            // book.
            if (listaImpiantiIOT.Any(x => x.MeshID == newDevice.MeshID))
            {
			    listaImpiantiIOT.Remove(listaImpiantiIOT.First(x => x.MeshID == newDevice.MeshID)); // sostituisco l'impianto
            }

            if (listaImpiantiIOT.Any(x => x.RNMac == newDevice.RNMac))
            {
                listaImpiantiIOT.Remove(listaImpiantiIOT.First(x => x.RNMac == newDevice.RNMac)); // sostituisco l'impianto
            }


            listaImpiantiIOT.Add(newDevice);

			AddressBookManager.SaveIOTBook(listaImpiantiIOT);
		}

        /// <summary>
        /// Tag indexes a fresh read of the address book, which relies on the list on screen having
        /// been filled in that same order.
        /// </summary>
        public void OnClickItem(int Tag)
        {
            List<deviceInfoIOT> listaImpiantiIOT = AddressBookManager.GetIOTBook();

            SelectImpianto(listaImpiantiIOT[Tag]);
        }

        public void OnLongClickItem(int Tag)
        {
            DeleteImpianto(Tag);
        }

        /// <summary>
        /// Loads the saved network, mesh ID and addresses into the Par fields so configuration
        /// reuses them; a null plant is ignored.
        /// </summary>
        private void SelectImpianto(deviceInfoIOT impianto)
        {
            if (impianto != null)
            {
				ParSSID = impianto.Ssid;
				ParPWD = impianto.Pwd;
				ParMeshID = impianto.MeshID;
                ParMeshIDEsistente = impianto.MeshID;
				ParHasRouter = impianto.HasRouter;
				ParRNMac = impianto.RNMac;
				ParIPAddress = impianto.IpAddress;
                ParNomeImpianto = impianto.NomeImpianto;

				GoToNextStep();
            }
        }

        private void DeleteImpianto(int Tag)
        {
            DisplayRimuoviImpianto(Tag, "Attenzione", "Vuoi eliminare l'impianto?", "SI", "NO");
        }

		/// <summary>
		/// Recounts the selection after the adapter toggled a device.
		/// </summary>
		public void onSelectedDevice(string MacAddress)
		{
			Activity.RunOnUiThread(() =>
			{
				CountDevice();
			});
		}

		/// <summary>
		/// Asks the device with this MAC to identify itself; a null MAC sends nothing.
		/// </summary>
		public void onIdentifyDevice(string MacAddress)
		{
			if (MacAddress != null)
			{
				Console.WriteLine("IDENTIFY DEVICE");
				aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_IdentifyDevice(MacAddress));
			}
		}

        /// <summary>
        /// Each connection gets a new cookie container.
        /// </summary>
        public void Connect(string ip_address)
        {
            ConnectionSupport.doConnectLocale(ip_address, new System.Net.CookieContainer(), Activity);
        }

        /// <summary>
        /// Commit writes the address to the default shared preferences synchronously, before the
        /// connection that follows.
        /// </summary>
        public void setIPAddressByType(string ipaddress)
        {
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(Activity.ApplicationContext);
            ISharedPreferencesEditor editor = preferences.Edit();
            editor.PutString("directConnectionLocaleIp", ipaddress);
            editor.Commit();
            
        }

        /// <summary>
        /// Yes removes the plant at that index, saves and redraws; when the book becomes empty the
        /// wizard returns to step 0.
        /// </summary>
        private Task<string> DisplayRimuoviImpianto(int Tag, string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel)
        {
            var tcs = new TaskCompletionSource<string>();
            AlertDialog.Builder builder = new AlertDialog.Builder(GlobalValues.mainVC);
            builder.SetTitle(dialogTitle);
            builder.SetMessage(dialogMessage);

            builder.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) =>
            {
                List<deviceInfoIOT> listaImpiantiIOT = AddressBookManager.GetIOTBook();

                listaImpiantiIOT.RemoveAt(Tag);
                AddressBookManager.SaveIOTBook(listaImpiantiIOT);

                ReloadDataImpiantiEsistenti();

                if(listaImpiantiIOT.Count == 0)
                {
                    AlgoritmoNext(0);
                }
            });

            builder.SetNegativeButton(dialogNegativeBtnLabel, (senderAlert, args) =>
            {
                tcs.SetResult(dialogNegativeBtnLabel);
            });

            Dialog dialog = builder.Create();
            dialog.Show();

            return tcs.Task;
        } 

        /// <summary>
        /// Yes connects to the found address on the UI thread and leaves the wizard; No completes
        /// the task with an empty string.
        /// </summary>
        private Task<string> DisplayDialogConfirmImpianto(UDPReponse impianto)
        {
            var tcs = new TaskCompletionSource<string>();
			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(GlobalValues.mainVC);
			builder.SetTitle(Resources.GetString(Resource.String.generic_attenzione));

    		string message = Resources.GetString(Resource.String.wizard_impianto_rilevato) + " " + impianto.nome + " ";
			message += Resources.GetString(Resource.String.wizard_at_the_address) + " " + impianto.ip_address +"\n\n";
			message += Resources.GetString(Resource.String.wizard_want_to_continue);

			builder.SetMessage(message);
			builder.SetPositiveButton(Resources.GetString(Resource.String.generic_si), (senderAlert, args) =>
			{
                Activity.RunOnUiThread(() =>
                {
					Connect(impianto.ip_address);
					GlobalValues.mainVC.ClearBackStack();
				});
				tcs.SetResult(impianto.ip_address);
			});
			builder.SetNegativeButton(Resources.GetString(Resource.String.generic_no), (senderAlert, args) =>
			{
				tcs.SetResult("");
			});

			Dialog dialog = builder.Create();
			dialog.Show();

			return tcs.Task;
        }


        /// <summary>
        /// The adapter is built from the current Wifi.WiFiNetworks snapshot; the dialog is kept in
        /// a field so the item click can dismiss it.
        /// </summary>
        private Task<bool> DisplayWifiSSID()
		{
            var tcs = new TaskCompletionSource<bool>();
           
			// crea la lista SSID.
			// --------------------
			View view = LayoutInflater.Inflate(Resource.Layout.dialogWifiSSID, null);

			// carica la lista e imposta il click...
			var lista = (ListView)view.FindViewById(Resource.Id.dlgWifiListSSID);
			lista.ItemClick += Listview_ItemClick;
			string[] items = NetworkLocation.Utility.Wifi.WiFiNetworks.ToArray();

			ArrayAdapter<string> adapter = new ArrayAdapter<string>(GlobalValues.mainVC, Android.Resource.Layout.SimpleListItem1, items);

			using (Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(GlobalValues.mainVC))
			{
                alert.SetTitle(Resources.GetString(Resource.String.wizard_selezione_rete));
                alert.SetMessage(Resources.GetString(Resource.String.wizard_selezionare_la_rete));

                alert.SetView(view);

				alert.SetNegativeButton(Activity.Resources.GetString(Resource.String.generic_annulla), (s, a) =>
				{
				});
				dialogWifiSelectedSSID = alert.Create();
			}

			view.FindViewById<ListView>(Resource.Id.dlgWifiListSSID).Adapter = adapter;

			dialogWifiSelectedSSID.Show();


            return tcs.Task;
        }

		/// <summary>
		/// The position indexes Wifi.WiFiNetworks, the same list the adapter was built from, so it
		/// matches only while that list is unchanged.
		/// </summary>
		private void Listview_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			int position = e.Position;

			txtSSID.Text = NetworkLocation.Utility.Wifi.WiFiNetworks[position]; // SELEZIONATO...

			e.View.Selected = true;

			if (dialogWifiSelectedSSID != null)
				dialogWifiSelectedSSID.Dismiss();
		}

	
        /// <summary>
        /// Each resume shows the back button and the new-plant control on the main activity.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }
 
		/// <summary>
		/// Loads the help page returned by EmbeddedView.getCurrentHelp as a file URL with an empty
		/// query appended.
		/// </summary>
		public void LoadHelp()
		{
			webView.LoadUrl("file://" + EmbeddedView.getCurrentHelp(null) + "?");
		}

		/// <summary>
		/// Fades the overlay in or out over 500 ms; the end handlers set the final visibility once
		/// the animation completes.
		/// </summary>
		public void ToggleHelp(bool show)
		{
			if (show)
			{
				viewHelp.Visibility = ViewStates.Visible;

				var animation = new AlphaAnimation(0, 1);
				animation.Duration = 500;
				viewHelp.StartAnimation(animation);

				animation.AnimationEnd += AppearAnimation_AnimationEnd;
			}
			else
			{
			
				var animation = new AlphaAnimation(1, 0);
				animation.Duration = 500;
				viewHelp.StartAnimation(animation);

				animation.AnimationEnd += DisappearAnimation_AnimationEnd;
			}
		}

		private void AppearAnimation_AnimationEnd(object sender, Animation.AnimationEndEventArgs e)
		{
			viewHelp.Visibility = ViewStates.Visible;
		}

		private void DisappearAnimation_AnimationEnd(object sender, Animation.AnimationEndEventArgs e)
		{
			viewHelp.Visibility = ViewStates.Gone;
		}
	}
}
