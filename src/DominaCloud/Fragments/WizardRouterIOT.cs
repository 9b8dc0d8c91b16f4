/*
 * Drives a five-step Android wizard that connects IoT mesh devices to a home Wi-Fi router. It
 * checks the device's access point, collects the router SSID and password, and sends per-device
 * router-change commands. Button handlers advance an integer STEP, and Step shows the one matching
 * panel on the UI thread. Device replies come in as aveiot.dominaPlus events that feed shared
 * lists. Those lists are drained one command at a time, with System.Timers timers doing the retry,
 * pacing, keep-alive and timeout work. On success the router credentials are saved to the IoT
 * address book; on failure the devices are reset and the back stack is cleared.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using dominacloud_ios.ServiceClasses;
using DominaCloud;
using DominaCloud.ServiceClasses;
using NetworkLocation.Utility;
using Newtonsoft.Json;
using System;
using Android.Text;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Android.Text.Method;
using Xamarin.Essentials;
using AVEbusSharp.AVEDominaPlus;
using DominaCloud.Fragments;
using Debug = System.Diagnostics.Debug;
using Polly;
using Polly.Retry;
using System.Threading.Tasks;
using System.Timers;

namespace DominaCloud.Fragments
    {
public class WizardRouterIOT : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Commands accepted by Comandi. Connect has no case there, so passing it only runs the
        /// connection check, and the ConfirmList case does nothing.
        /// </summary>
        public enum IOTCommand  {
            Connect = 1,
            Disconnect = 2,
            VerifyTEMP_RC = 3,
            VerifyRN = 4,
            DeviceList = 5,
            ConfirmList = 6,
            Pong = 7,
            DeviceReset = 8
        }
        /// <summary>
        /// Names the five wizard panels in the same order as STEP values 0 to 4 handled by Step.
        /// </summary>
        public enum IOTView
        {
            ViewBegin,
            ViewAPInit,
            ViewAPEnd,
            ViewSSID,
            ViewFinal
        }
        /// <summary>
        /// The installation being configured; its HasRouter, Ssid, RNMac and MeshID drive texts,
        /// the final search and SaveImpianto.
        /// </summary>
        private deviceInfoIOT deviceEsistente;
        /// <summary>
        /// Set by Step to true only on the first (0) and final (4) panels, false everywhere else.
        /// </summary>
        public bool canClose;

        private AveIOT aveiot = new AveIOT();
        /// <summary>
        /// Retry limits copied into num_tentativo_massimo; NuovoTentativo gives up once the current
        /// attempt count reaches the limit, so 2 allows one timed retry after the first failure.
        /// </summary>
        int MAX_TENTATIVI_CONNECT = 2;
        int MAX_TENTATIVI_VERIFY = 2;
        /// <summary>
        /// Used as timerTentativo.Interval, so each retry fires 2000 ms after it is scheduled.
        /// </summary>
        int MAX_TENTATIVI_TIMER = 2000;
        /// <summary>
        /// Overwritten in the constructor from HasRouter, so it stays fixed for the fragment's life
        /// and selects the change-router texts versus the programming-only texts.
        /// </summary>
        private bool ParCambioRouter = true;

        private RelativeLayout viewBegin = null;
        private RelativeLayout viewAPInit = null;
        private RelativeLayout viewAPEnd = null;
        private RelativeLayout viewSSID = null;
        private RelativeLayout viewFinal = null;
        
        private TextView lblTitolo;
        private TextView lblSingoloDevice = null;
        private TextView lblProgrammazione = null;
        private TextView lblProgrammazioneEnd = null;

        private TextView lblFinalError = null;

        private EditText txtSSID = null;
        private EditText txtPWD = null;
        private EditText txtPWDConfirm = null;
        Button btnVerifyAP = null;
        Button btnWIFINext = null;
        LinearLayout viewAPStatus = null;

        private AlertDialog dialogWifiSelectedSSID;

        /// <summary>
        /// One entry per device from the device-list reply: Item1 reported mesh type, Item2 flag,
        /// Item3 progress text, Item4 percentage, Item5 prebuilt router-change message bytes, Item6
        /// device data.
        /// </summary>
        List<Tuple<MeshDevice, bool, string, int, byte[], IoTDevice>> ParArrCommand = new List<Tuple<MeshDevice, bool, string, int, byte[], IoTDevice>>();
        /// <summary>
        /// The subset of ParArrCommand in send order; configurazione_Enlapsed removes and sends its
        /// head, and the remaining count decides whether the sequence is finished.
        /// </summary>
        List<Tuple<MeshDevice, bool, string, int, byte[], IoTDevice>> ParArrCommandOrdered = new List<Tuple<MeshDevice, bool, string, int, byte[], IoTDevice>>();
        /// <summary>
        /// Mesh type and MAC of each device whose router-change reply reported failure; listed on
        /// the final panel.
        /// </summary>
        List<Tuple<MeshDevice, string>> ParErrorCommand = new List<Tuple<MeshDevice, string>>();

        /// <summary>
        /// Trimmed MAC of the verified access point, shown in the status box after a positive
        /// presence reply.
        /// </summary>
        String ParAPID = "";
        String ParSSID = "";
        String ParPWD = "";
        /// <summary>
        /// Chosen on the first panel; picks texts and whether the SSID step first verifies a
        /// ROOT_NODE (true) or asks for the device list directly (false).
        /// </summary>
        private bool ParPiuDispositivi = false;

        /// <summary>
        /// Starts at -1 so the GoToNextStep call at the end of OnCreateView lands on panel 0.
        /// </summary>
        private int STEP = -1;
        /// <summary>
        /// Shared retry state for NuovoTentativo; callers reset the current count before a new
        /// verification sequence.
        /// </summary>
        public int num_tentativo_corrente = 0;
        public int num_tentativo_massimo = 0;

        /// <summary>
        /// Tells tentativo_Enlapsed which verification to repeat and DeviceNonTrovato which error
        /// to show when retries run out.
        /// </summary>
        private WizardRouterIOT.IOTCommand lastIOTCommand;

        /// <summary>
        /// Created in OnCreateView. Their Elapsed handlers run on thread-pool threads, so UI work
        /// from them goes through RunOnUiThread or GlobalValues helpers.
        /// </summary>
        public System.Timers.Timer timerTentativo;
        public System.Timers.Timer timerConfigurazione;
        public System.Timers.Timer timerPong;
        public System.Timers.Timer timerListaDispositivi;

        /// <summary>
        /// Istanzio il wizard per la connessione di dispositivi IOT
        /// </summary>
        public WizardRouterIOT(deviceInfoIOT device)
        {
            deviceEsistente = device;
            // Captures the router flag once; later changes to deviceEsistente.HasRouter
            // (SaveImpianto sets it true) affect the title in Step but not these texts.
            ParCambioRouter = deviceEsistente.HasRouter;
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // Stops the timers and removes exactly the four handlers added in OnCreateView, so
            // events arriving after the view is gone do not reach this fragment.
            timerTentativo.Stop();
            timerConfigurazione.Stop();
            timerListaDispositivi.Stop();
            aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf -= myMessageReceived_iot_VerifyPresenceOf;
            aveiot.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer -= myMessageReceived_iot_GetDeviceListPartialAnswer;
            aveiot.dominaPlus.MessageReceived_iot_RouterChange -= myMessageReceived_iot_RouterChange;
            aveiot.Handler_SocketMuto -= myMessageReceived_iot_SocketMuto;
            GlobalValues.HideWait();
            // The disconnect runs on a background task so the lifecycle callback does not wait on
            // the socket.
            Task.Run(() =>
            {
                Disconnetti();
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// Prima funzione eseguita dalla classe, dove posso inserire la mia logica di creazione del fragment
        /// </summary>
        // Use this method to inflate the fragment view.
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Subscribed per view creation and paired with the removals in OnDestroyView; all
            // replies from the device are handled through these four handlers.
            aveiot.dominaPlus.MessageReceived_iot_VerifyPresenceOf += myMessageReceived_iot_VerifyPresenceOf;
            aveiot.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer += myMessageReceived_iot_GetDeviceListPartialAnswer;
            aveiot.dominaPlus.MessageReceived_iot_RouterChange += myMessageReceived_iot_RouterChange;
            aveiot.Handler_SocketMuto += myMessageReceived_iot_SocketMuto;
            View view = inflater.Inflate(Resource.Layout.fragment_wizard_router_iot, container, false);

            lblTitolo = view.FindViewById<TextView>(Resource.Id.lblTitle);
            // BEGIN
            //*****************************************************
            viewBegin = view.FindViewById<RelativeLayout>(Resource.Id.viewBegin);
            lblSingoloDevice = viewBegin.FindViewById<TextView>(Resource.Id.txt4);

            Button btnSingolo = viewBegin.FindViewById<Button>(Resource.Id.btnSingolo);
            // Both buttons record single or multi mode and move from panel 0 to panel 1.
            btnSingolo.Click += (sender, e) =>
            {
                ParPiuDispositivi = false;
                GoToNextStep();
            };
            Button btnMulti = viewBegin.FindViewById<Button>(Resource.Id.btnMulti);
            btnMulti.Click += (sender, e) =>
            {
                ParPiuDispositivi = true;
                GoToNextStep();
            };

            // Inizio AP
            //*****************************************************
            viewAPInit = view.FindViewById<RelativeLayout>(Resource.Id.viewAPInit);
            lblProgrammazione = viewAPInit.FindViewById<TextView>(Resource.Id.txt4);

            Button btnNext1 = viewAPInit.FindViewById<Button>(Resource.Id.btnNext);
            btnNext1.Click += (sender, e) =>
            {
                GoToNextStep();
            };

            //  AP Verificato/ non verificato
            //*****************************************************
            viewAPEnd = view.FindViewById<RelativeLayout>(Resource.Id.viewAPEnd);
            lblProgrammazioneEnd = viewAPEnd.FindViewById<TextView>(Resource.Id.txt5);
            btnVerifyAP = viewAPEnd.FindViewById<Button>(Resource.Id.btnVerifyAP);
            btnVerifyAP.Click += (sender, e) =>
            {
                // Verification only makes sense over Wi-Fi; without a WiFi profile a toast is
                // shown and nothing is sent.
                IEnumerable<ConnectionProfile> profiles = Connectivity.ConnectionProfiles;
                if (!profiles.Contains(ConnectionProfile.WiFi))
                {
                    ErroreWiFi(this.Activity);
                    return;
                }
                GlobalValues.ShowWait(Resources.GetString(Resource.String.msg_wait_ap_toggle_mode));
                // Starts a fresh verification: drops any old connection, arms two attempts and
                // lets timerTentativo send the first VerifyTEMP_RC 2000 ms later, off the UI
                // thread.
                Task.Run(() =>
                {
                    Disconnetti();
                    num_tentativo_corrente = 0;
                    num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
                    lastIOTCommand = IOTCommand.VerifyTEMP_RC;
                    timerTentativo.Start();
                }).ConfigureAwait(false);

            };
            // Stato dello stato del device
            viewAPStatus = viewAPEnd.FindViewById<LinearLayout>(Resource.Id.viewStatus);

            Button btnWifiSettings = viewAPEnd.FindViewById<Button>(Resource.Id.btnWifiSettings);
            btnWifiSettings.Click += (sender, e) =>
            {
                StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings));
            };

            btnWIFINext = viewAPEnd.FindViewById<Button>(Resource.Id.btnWIFINext);
            btnWIFINext.Click += (sender, e) =>
            {
                // Tag is "True" only after StatoAccessPoint received a positive presence reply,
                // since bool.ToString gives "True"; any other tag, including the "" set on panel
                // 1, leaves the wizard on this panel.
                if(btnWIFINext.Tag.ToString() == true.ToString())
                {
                    GoToNextStep();
                }
            };

            // Seleziona SSID device
            //*****************************************************
            viewSSID = view.FindViewById<RelativeLayout>(Resource.Id.viewSSID);
            txtSSID = viewSSID.FindViewById<EditText>(Resource.Id.txtSSID);

            txtPWD = viewSSID.FindViewById<EditText>(Resource.Id.txtPWD);

            txtPWDConfirm = viewSSID.FindViewById<EditText>(Resource.Id.txtPWDConfirm);
            Button btnPWD = viewSSID.FindViewById<Button>(Resource.Id.btnEyePWD);
            btnPWD.Tag = 0;
            Button btnPWDConfirm = viewSSID.FindViewById<Button>(Resource.Id.btnEyePWDConfirm);
            btnPWDConfirm.Tag = 0;
            btnPWD.Click += (sender, e) =>
            {
                WizardIOTSupport.EyePasswordClicked(btnPWD, txtPWD);
            };
            btnPWDConfirm.Click += (sender, e) =>
            {
                WizardIOTSupport.EyePasswordClicked(btnPWDConfirm, txtPWDConfirm);
            };
            Button btnWifiList = viewSSID.FindViewById<Button>(Resource.Id.btnWifiList);
            btnWifiList.Click += (sender, e) => {

                // Reading the Wi-Fi list requires fine location permission; without it an error is
                // shown and the list is not opened.
                Permission permissionState = ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Android.Manifest.Permission.AccessFineLocation);
                if (permissionState != Permission.Granted)
                {
                    WizardIOTSupport.ErrorePermessi(this.Activity);
                    return;
                }

                // Opens the picker only when at least one network name is available.
                if (NetworkLocation.Utility.Wifi.WiFiNetworks != null && NetworkLocation.Utility.Wifi.WiFiNetworks.Count > 0)
                {
                    DisplayWifiSSID();
                }
                else
                {
                    WizardIOTSupport.ErroreWifiNonTrovate(this.Activity);
                }
            };
            Button btnWIFINextSSID = viewSSID.FindViewById<Button>(Resource.Id.btnWIFINextSSID);
            btnWIFINextSSID.Click += (sender, e) =>
            {
                // SSID and password are trimmed before validation and stored, because the later
                // router-change messages are built from ParSSID and ParPWD.
                ParSSID = txtSSID.Text.Trim();
                ParPWD = txtPWD.Text.Trim();

                // Accepted SSID lengths are 1 to 32 characters and password lengths 8 to 64; for
                // example a 7-character password is rejected with a toast.
                if (ParSSID.Length <= 0 || ParSSID.Length > 32)
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.msg_error_ssid_char_length, ToastLength.Long).Show();
                    return;
                }
                if (ParPWD.Length < 8 || ParPWD.Length > 64)
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.msg_error_pwd_char_length, ToastLength.Long).Show();
                    return;
                }

                // The name ave_iot is rejected in any letter case; this comparison uses the
                // untrimmed text.
                if (txtSSID.Text.ToLower() == "ave_iot")
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.msg_error_credentials_same, ToastLength.Long).Show();
                    return;
                }

                if (txtPWDConfirm.Text.Trim() != ParPWD)
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.msg_error_password_not_equal, ToastLength.Long).Show();
                    return;
                }

                GlobalValues.mainVC.DismissKeyboard();
                // Multi mode first checks for a ROOT_NODE and requests the device list only after
                // a positive reply; single mode requests the list immediately.
                aveiot.EnableCheckMuto(true);
                if (ParPiuDispositivi)
                {
                    // cambia il router del root node, ravviadolo su un canale.
                    this.Activity.RunOnUiThread(new Action(() => { GlobalValues.ShowWait("Ricerca ROOT NODE"); }));
                    // Resets the attempt count so a failed ROOT_NODE check gets its own retries
                    // through timerTentativo.
                    num_tentativo_corrente = 0;
                    lastIOTCommand = IOTCommand.VerifyRN;
                    Task.Run(() => Comandi(IOTCommand.VerifyRN)).ConfigureAwait(false);
                }
                else
                {
                    // mostra elenco dispositivi
                    Task.Run(() => Comandi(IOTCommand.DeviceList)).ConfigureAwait(false);
                }
            };

            // FINAL OK/KO
            //*****************************************************
            viewFinal = view.FindViewById<RelativeLayout>(Resource.Id.viewFinal);
            lblFinalError = viewFinal.FindViewById<TextView>(Resource.Id.lblFinalError);
            Button btnFinalCredits = viewFinal.FindViewById<Button>(Resource.Id.btnFinalCredits);
            // Leaves the wizard by clearing the back stack.
            btnFinalCredits.Click += (sender, e) => {
                GlobalValues.mainVC.ClearBackStack();
            };
            Button btnWifiGo = viewFinal.FindViewById<Button>(Resource.Id.btnWifiGo);
            btnWifiGo.Click += (sender, e) => {
                StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings));
            };
            Button btnFinalRetry = viewFinal.FindViewById<Button>(Resource.Id.btnFinalRetry);
            btnFinalRetry.Click += (sender, e) =>
            {
                this.Activity.RunOnUiThread(new Action(() => {
                    GlobalValues.ShowWait(Resources.GetString(Resource.String.msg_wait_ip_router));
                }));

                // Effettua la verifica in alternativa dell'impianto.
                new Thread(delegate () {
                    UDPReponse impianto = AveIOT.findImpianto(deviceEsistente.RNMac);
                    if (impianto != null)
                    {
                        deviceEsistente.IpAddress = impianto.ip_address.TrimEnd();
                        SaveImpianto();
                        WizardIOTSupport.setIPAddressByType(impianto.ip_address, this.Activity);

                        this.Activity.RunOnUiThread(new Action(() =>
                        {
                            GlobalValues.HideWait();
                            WizardIOTSupport.DisplayDialogConfirmImpianto(impianto, this.Activity, this.Activity);
                        }));
                    }
                    else
                    {
                        this.Activity.RunOnUiThread(new Action(() => {
                            lblFinalError.Visibility = ViewStates.Visible;
                            GlobalValues.HideWait();
                        }));
                    }
                }).Start();
            };

            // Each timer is only created here, so the handlers and OnDestroyView expect
            // OnCreateView to have run.
            timerTentativo = new System.Timers.Timer();
            timerTentativo.Interval = MAX_TENTATIVI_TIMER;
            timerTentativo.Elapsed += tentativo_Enlapsed;

            timerConfigurazione = new System.Timers.Timer();
            // Delay between a reply and the next router-change command, 4000 ms.
            timerConfigurazione.Interval = 4000; // 4 sec
            timerConfigurazione.Elapsed += configurazione_Enlapsed;

            timerPong = new System.Timers.Timer();
            // Keep-alive period; unlike the others this timer is not stopped in its handler, so
            // PONG repeats every 20000 ms until Disconnetti or a step stops it.
            timerPong.Interval = 20000; // 20 sec
            timerPong.Elapsed += sendPong_Enlapsed;

            timerListaDispositivi = new System.Timers.Timer();
            // Fallback for the device list: if no End reply arrives within 20000 ms the wait
            // indicator is hidden.
            timerListaDispositivi.Interval = 20000; // 20 sec
            timerListaDispositivi.Elapsed += listadispositivi_Enlapsed;

            // Shows panel 0 as soon as the view is built.
            GoToNextStep();
            return view;
        }

        /// <summary>
        /// One-shot retry: stops itself, since the timer would otherwise keep firing, then repeats
        /// the verification named by lastIOTCommand; other commands are not retried here.
        /// </summary>
        protected void tentativo_Enlapsed(System.Object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("TENTATIVO: " + lastIOTCommand.ToString());
            timerTentativo.Stop();
            if (lastIOTCommand == IOTCommand.VerifyTEMP_RC)
            {
                Comandi(IOTCommand.VerifyTEMP_RC);
            }
            else if (lastIOTCommand == IOTCommand.VerifyRN)
            {
                Comandi(IOTCommand.VerifyRN);
            }
        }
        /// <summary>
        /// Sends the next queued router-change command. The timer stops itself and is restarted
        /// only by myMessageReceived_iot_RouterChange, so one command is in flight at a time and
        /// the next one goes 4000 ms after each reply.
        /// </summary>
        protected void configurazione_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("LANCIA COMANDO CONFIG: " + ParArrCommandOrdered.Count.ToString());
            timerConfigurazione.Stop();

            if(ParArrCommandOrdered.Count > 0)
            {
                // Shows the entry's text and percentage before its bytes are sent; the entry is
                // removed first so the reply handler sees the true remaining count.
                GlobalValues.WaitingMessage(ParArrCommandOrdered[0].Item3, ParArrCommandOrdered[0].Item4);
                byte[] comando = ParArrCommandOrdered[0].Item5;
                ParArrCommandOrdered.RemoveAt(0);
                aveiot.CallEvent(comando);
            }
            else
            {
                // With nothing queued, the check enabled with EnableCheckMuto is turned off again.
                aveiot.EnableCheckMuto(false);
            }
        }
        protected void sendPong_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("PONG");
            Comandi(IOTCommand.Pong);
        }
        /// <summary>
        /// Runs only if the device list never completes; stops itself and hides the wait indicator.
        /// </summary>
        protected void listadispositivi_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("forza chiusura lista dispositivi waiting");
            timerListaDispositivi.Stop();
            GlobalValues.HideWait();
        }
        /// <summary>
        /// Sends one command after ConnectEvent returns true. If ConnectEvent returns false, it
        /// disconnects, sets the limit to MAX_TENTATIVI_CONNECT and schedules a retry through
        /// NuovoTentativo.
        /// </summary>
        public void Comandi(IOTCommand comando)
        {
            System.Console.WriteLine("ATTIVAZIONE COMANDO: " + comando.ToString());

       
            // A failed connection also consumes an attempt, so with a limit of 2 the second
            // consecutive failure ends in DeviceNonTrovato.
            if (!aveiot.ConnectEvent(null, 4000))
            {
                // tenta di collegarsi nuovamente, ogni tot IP diversi.
                Disconnetti();
                num_tentativo_massimo = MAX_TENTATIVI_CONNECT;
                NuovoTentativo();
                return;
            }

             switch (comando)
             {
                  case IOTCommand.Disconnect:
                        System.Console.WriteLine("Disconnessione");
                        aveiot.Disconnect();
                        break;

                    case IOTCommand.VerifyTEMP_RC:
                         System.Console.WriteLine("Verifica TEMP_RC");
                         // A failed send also counts as an attempt; the presence answer itself
                         // arrives later in myMessageReceived_iot_VerifyPresenceOf.
                         if (!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.ACCESS_POINT))){
                            NuovoTentativo();
                         }
                         break;
                    case IOTCommand.VerifyRN:
                         System.Console.WriteLine("Verifica VerifyRN");
                         if(!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.ROOT_NODE)))
                         {
                              NuovoTentativo();
                         }
                         break;
                     case IOTCommand.DeviceList:
                         System.Console.WriteLine("DEVICE LIST");

                         // The 20000 ms fallback is armed before sending and disarmed at once if
                         // the send fails, so the wait indicator does not hang.
                         timerListaDispositivi.Start();
                        if (!aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_GetDeviceList()))
                        {
                            timerListaDispositivi.Stop();
                            GlobalValues.HideWait();
                        }
                         break;
                    case IOTCommand.ConfirmList:
                        break;

                    case IOTCommand.Pong:
                        System.Console.WriteLine("PONG");
                        aveiot.CallEvent(aveiot.dominaPlus.EncapsulateMessage("PONG", ""));
                        break;
                    // Sends a reset to the MAC of every entry still left in ParArrCommandOrdered;
                    // entries already sent have been removed from that list.
                    case IOTCommand.DeviceReset:
                        for (int i = 0; i < ParArrCommandOrdered.Count; i++)
                        {
                            aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_DeviceReset(ParArrCommandOrdered[i].Item6.Mac));
                        }
                        break;
                }

        }
        /// <summary>
        /// Steps only advance by one; AlgoritmoNext ignores values outside 0 to 4, so advancing
        /// past 4 shows nothing new.
        /// </summary>
        public void GoToNextStep()
        {
            STEP++;
            AlgoritmoNext(STEP);
        }
        /// <summary>
        /// Clamped at 0 so going back from the first panel stays there.
        /// </summary>
        public void GotoPrevStep()
        {
            STEP--;
            if (STEP < 0) { STEP = 0; }
            AlgoritmoNext(STEP);
        }
        /// <summary>
        /// Runs entirely on the UI thread: hides all five panels, sets the title from the current
        /// HasRouter, then makes only the requested panel visible.
        /// </summary>
        public void Step(int step_attuale)
        {
            this.Activity.RunOnUiThread(new Action(() => {
                viewBegin.Visibility = ViewStates.Gone;
                viewAPInit.Visibility = ViewStates.Gone;
                viewAPEnd.Visibility = ViewStates.Gone;
                viewSSID.Visibility = ViewStates.Gone;
                viewFinal.Visibility = ViewStates.Gone;
                if (deviceEsistente.HasRouter)
                {
                    lblTitolo.Text = Resources.GetString(Resource.String.txt157);
                }
                else
                {
                    lblTitolo.Text = Resources.GetString(Resource.String.txt156);
                }

                lblFinalError.Visibility = ViewStates.Gone;
                canClose = false;

                // Each case prepares the state its panel needs before making it visible.
                switch (step_attuale)
                {
                    case 0:
                        {
                            // Returning to the start stops the keep-alive and drops the
                            // connection.
                            timerPong.Stop();

                            Disconnetti();
                            String txt = "";
                            if (ParCambioRouter)
                            {
                                txt = String.Format(Resources.GetString(Resource.String.txt138));
                            }
                            else
                            {
                                txt = String.Format(Resources.GetString(Resource.String.txt137));
                            }
                            lblSingoloDevice.SetText(Android.Text.Html.FromHtml(txt), TextView.BufferType.Spannable);

                            // Closing is allowed here because no device exchange is in progress on
                            // this panel.
                            canClose = true; // permesso di chiudere la finestra
                            viewBegin.Visibility = ViewStates.Visible;
                        }
                        break;
                    case 1:
                        { // Inizio AP
                            timerPong.Stop();

                            Disconnetti();

                            ParSSID = "";
                            ParPWD = "";
                            ParAPID = "";
                            viewAPStatus.Visibility = ViewStates.Gone;
                            btnVerifyAP.Visibility = ViewStates.Visible;
                            // Re-entering panel 1 clears credentials, the verified MAC, all
                            // command lists and the next-button tag, so every run starts from an
                            // empty state.
                            ParArrCommand.Clear();
                            ParArrCommandOrdered.Clear();
                            ParErrorCommand.Clear();
                            btnWIFINext.Tag = "";
                            SetNextButtonColor(btnWIFINext);

                            String txt = "";
                            if (ParCambioRouter) // CAMBIO ROUTER
                            {
                                if (ParPiuDispositivi)
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.wizard_router_router_txt5));
                                }
                                else
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt139));
                                }
                            }
                            else // SOLO PROGRAMMAZIONE
                            {
                                if (ParPiuDispositivi)
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt133));
                                }
                                else
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt135));
                                }
                            }
                            lblProgrammazione.SetText(Android.Text.Html.FromHtml(txt), TextView.BufferType.Spannable);

                            viewAPInit.Visibility = ViewStates.Visible;
                        }
                        break;

                    case 2:
                        { // Fine AP
                            String txt = "";
                            if (ParCambioRouter) // CAMBIO ROUTER
                            {
                                if (ParPiuDispositivi)
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.wizard_router_router_txt6));
                                }
                                else
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt140));
                                }
                            }
                            else // SOLO PROGRAMMAZIONE
                            {
                                if (ParPiuDispositivi)
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt134));
                                }
                                else
                                {
                                    txt = String.Format(Resources.GetString(Resource.String.txt136));
                                }
                            }

                            // Appends a hint: txt145 with the stored SSID substituted for %1$s
                            // when one exists, otherwise the generic txt146.
                            String txtApwd = String.Format(Resources.GetString(Resource.String.txt146));
                            if (deviceEsistente.Ssid != null && deviceEsistente.Ssid.Length > 0)
                            {
                                txtApwd = String.Format(Resources.GetString(Resource.String.txt145));
                                txtApwd = txtApwd.Replace("%1$s", deviceEsistente.Ssid);
                            }
                            txt += txtApwd;

                            lblProgrammazioneEnd.SetText(Android.Text.Html.FromHtml(txt), TextView.BufferType.Spannable);
                            viewAPEnd.Visibility = ViewStates.Visible;
                        }
                        break;
                    case 3:
                        { // Choose SSID
                            // The SSID fields are cleared each time the panel is shown, so values
                            // from an earlier pass are not reused.
                            TextView lblSSID = viewSSID.FindViewById<TextView>(Resource.Id.lblSSID);
                            ImageView ivSSID = viewSSID.FindViewById<ImageView>(Resource.Id.ivSSID);

                            txtSSID.Text = "";
                            txtPWD.Text = "";
                            txtPWDConfirm.Text = "";

                            lblSSID.SetText(Resource.String.wizard_iot_ssid_choose);
                            ivSSID.SetImageResource(Resource.Drawable.foto_router_A);

                            viewSSID.Visibility = ViewStates.Visible;
                        }
                        break;
                    case 4:
                        { // FINAL
                            timerPong.Stop();
                            // Credentials are saved as soon as the final panel is shown, before
                            // the user picks any action.
                            SaveImpianto();

                            aveiot.EnableCheckMuto(false);
                            canClose = true;
                            TextView lblFinalResult = viewFinal.FindViewById<TextView>(Resource.Id.lblFinalResult);
                            String txtFinal = String.Format(Resources.GetString(Resource.String.txt142));
                            if (ParCambioRouter)
                            {
                                txtFinal = String.Format(Resources.GetString(Resource.String.wizard_router_router_txt7));
                            }
                            // The SSID replaces %1$s wrapped in double quotes, e.g. home becomes
                            // "home" in the result text.
                            txtFinal = txtFinal.Replace("%1$s", "\"" + ParSSID + "\"");

                            String txt = String.Format(Resources.GetString(Resource.String.txt143));
                            // Appends txt143 and the failed MACs joined by ", "; for two failures
                            // m1 and m2 the suffix is txt143 + "m1, m2".
                            if (ParErrorCommand.Count > 0)
                            {
                                for (int i = 0; i < ParErrorCommand.Count; i++)
                                {
                                    txt += (i > 0 ? ", " : "") + ParErrorCommand[i].Item2;
                                }
                                txtFinal = txtFinal + txt;
                            }

                            lblFinalResult.SetText(Android.Text.Html.FromHtml(txtFinal), TextView.BufferType.Spannable);

                            // Both placeholders receive the same SSID; the text stays hidden until
                            // the retry search finds nothing.
                            String msgerr = Resources.GetString(Resource.String.dialog_wifinetwork_text2).Replace("%1$s", ParSSID).Replace("%2$s", ParSSID);
                            lblFinalError.Text = msgerr;

                            lblFinalError.Visibility = ViewStates.Gone;
                            viewFinal.Visibility = ViewStates.Visible;
                        }
                        break;

            }
             })) ;

        }
        /// <summary>
        /// Stores the step and forwards only 0 to 4 to Step; any other value leaves the current
        /// panel as it is.
        /// </summary>
        void AlgoritmoNext(int step_attuale)
        {
            STEP = step_attuale;
            switch (STEP)
            {
                case 0:
                    Step(0);
                    break;
                case 1:
                    Step(1);
                    break;
                case 2:
                    Step(2);
                    break;
                case 3:
                    Step(3);
                    break;
                case 4:
                    Step(4);
                    break;

            }
        }
	 /// <summary>
	 /// Shows the result of an access-point check on the UI thread and stores it in the next
	 /// button's tag, which gates the move to the SSID panel.
	 /// </summary>
	 public void StatoAccessPoint(bool trovato, string MACAddress, List<string> ip_address )
        {
            this.Activity.RunOnUiThread(new Action(() => {
                viewAPStatus.Visibility = ViewStates.Visible;
                btnVerifyAP.Visibility = ViewStates.Gone;
                TextView lblFormPwdInvalid = viewAPStatus.FindViewById<TextView>(Resource.Id.lblFormInvalid);
                TextView lblFormPwdMac = viewAPStatus.FindViewById<TextView>(Resource.Id.lblMac);
                ImageView imageStatus = viewAPStatus.FindViewById<ImageView>(Resource.Id.ivArrowImage);

                if (trovato)
                {
                    lblFormPwdInvalid.SetTextColor(Android.Graphics.Color.Green);
                    imageStatus.SetBackgroundColor(Android.Graphics.Color.Green);
                    lblFormPwdMac.SetTextColor(Android.Graphics.Color.Green);

                    lblFormPwdInvalid.Text = Resources.GetString(Resource.String.wizard_router_router_txt4);// "Ave_iot di questo dispositivo";
                    btnVerifyAP.Visibility = ViewStates.Gone;
                    lblFormPwdMac.Text = "(" + ParAPID + ")";
                    lblFormPwdMac.Visibility = ViewStates.Visible;
                }
                else
                {
                    lblFormPwdInvalid.SetTextColor(Android.Graphics.Color.Orange);
                    imageStatus.SetBackgroundColor(Android.Graphics.Color.Orange);
                    lblFormPwdMac.SetTextColor(Android.Graphics.Color.Orange);

                    // For a negative result the detail is chosen by priority: an IP list, then a
                    // differing MAC, then the plain not-found text; the verify button is shown
                    // again to allow a retry.
                    if (ip_address != null)
                    {
                        lblFormPwdInvalid.Text = Resources.GetString(Resource.String.wizard_router_router_txt3);
                        lblFormPwdMac.Text = "(" + String.Join(",", ip_address) + ")";
                        lblFormPwdMac.Visibility = ViewStates.Visible;
                    }
                    else if(MACAddress != null)
                    {
                        lblFormPwdInvalid.Text = Resources.GetString(Resource.String.wizard_router_router_txt6); //"Ave_iot DIVERSO dal seguente MAC";
                        lblFormPwdMac.Text = "(" + MACAddress + ")";
                        lblFormPwdMac.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        lblFormPwdInvalid.Text = Resources.GetString(Resource.String.wizard_router_router_txt5); //"Ave_iot non trovato";
                        lblFormPwdMac.Text = "";
                        lblFormPwdMac.Visibility = ViewStates.Gone;
                    }
                    btnVerifyAP.Visibility = ViewStates.Visible;
                }

                // Stores "True" or "False" for the gate in the btnWIFINext click handler and the
                // colour in SetNextButtonColor.
                btnWIFINext.Tag = trovato.ToString() ?? "";
                SetNextButtonColor(btnWIFINext);
            }));
        }
        /// <summary>
        /// Compares the tag's text with "True"; any other tag, including "", gets the cancel-style
        /// background.
        /// </summary>
        public void SetNextButtonColor(Button button)
        {
            if (button.Tag.ToString() == true.ToString())
            {
                button.SetBackgroundResource(Resource.Drawable.shape_pulsante_ok);
            }
            else
            {
                button.SetBackgroundResource(Resource.Drawable.shape_pulsante_annulla);
            }
        }
        /// <summary>
        /// Evento associato a TEMP_RC e ROOT_NODE
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void myMessageReceived_iot_VerifyPresenceOf(object sender, EventArgs_MessageReceived_iot_VerifyPresenceOf e)
        {
            // Handles presence replies for both verification paths; the branch depends on which
            // mesh role answered.
            switch (e.dest)
            {
                case MeshDevice.ACCESS_POINT:
                case MeshDevice.TEMPORARY_RC:
                    // A positive answer saves the trimmed MAC before StatoAccessPoint reads
                    // ParAPID, and starts the 20000 ms keep-alive.
                    if (e.result == true)
                    {
                        GlobalValues.HideWait();
                        ParAPID = e.macAddr.TrimEnd();
                        StatoAccessPoint(true, e.macAddr, null);
                        timerPong.Start();
                    }
                    else
                    {
                        GlobalValues.HideWait();
                        StatoAccessPoint(false, e?.macAddr, null);
                    }
                    break;
                // A present ROOT_NODE triggers the device-list request after 1500 ms;
                // DelayActionAsync is not awaited, so this handler returns immediately.
                case MeshDevice.ROOT_NODE:
                    if (e.result == true)
                    {
                        Action action = () => {
                            Comandi(IOTCommand.DeviceList);
                        };
                        DelayActionAsync(1500, action);
                    }
                    else
                    {
                        WizardIOTSupport.ErroreRN(this.Activity);
                    }
                    break;
            }
        }
        /// <summary>
        /// Evento di risposta per differenziare il tipo di risposta in arrivo LISTA DISPOSITIVI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void myMessageReceived_iot_GetDeviceListPartialAnswer(object sender, EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer e)
        {
            System.Console.WriteLine("RISPOSTA DEVICE LISTA - " + e.status.ToString());

            // The list arrives as Start, one Middle per device, then End; Start clears earlier
            // entries so repeated requests do not duplicate devices.
            switch (e.status)
            {
                case DeviceListStatus.Start:
                    ParArrCommand.Clear(); // reset array
                    GlobalValues.ShowWait(Resources.GetString(Resource.String.txt109));
                    break;
                case DeviceListStatus.Middle:
                    //
                    // risposta device IOT.
                    //
                    string macRC = "";
                    string name = "";
                    MeshDevice type = e.meshType;

                    // TEMPORARY_RC is addressed as ACCESS_POINT in the outgoing message but keeps
                    // its own type in Item1. Only FULL_NODE passes its own MAC as macRC; all
                    // others send an empty one.
                    if (e.meshType == MeshDevice.TEMPORARY_RC)
                    {
                        type = MeshDevice.ACCESS_POINT;
                        name = "RC";
                    }
                    else if (e.meshType == MeshDevice.FULL_NODE)
                    {
                        macRC = e.macAddr;
                        name = "N";
                    }
                    else if (e.meshType == MeshDevice.ACCESS_POINT)
                    {
                        name = "AP";
                    }
                    else if (e.meshType == MeshDevice.ROOT_NODE)
                    {
                        name = "RN";
                    }

                    System.Console.WriteLine("PREPARO STRINGA PER " + type.ToString());
                    IoTDevice iotdevice = new IoTDevice(name, "LUCE", e.name, e.address, e.macAddr, e.devType, e.uabc, e.uid, (e.alive == true ? "1" : "0"), e.fwVer); 

                    // The router-change message is built now with the current ParSSID and ParPWD,
                    // which the SSID button stored before any list request.
                    ParArrCommand.Add(Tuple.Create(e.meshType, false, Resources.GetString(Resource.String.wizard_iot_command1_) + name, 0, aveiot.dominaPlus.CreateMessage_IOT_SetRouterChangeParameters(type, macRC, ParSSID, ParPWD), iotdevice));
                    break;
                // Completion disarms the list fallback and builds the send queue.
                case DeviceListStatus.End:
                    timerListaDispositivi.Stop();
                    AttivaProgrammazione();
                    break;
            }
        }
        /// <summary>
        /// Handles the notification enabled by EnableCheckMuto: turns the check off, stops a
        /// running send sequence and shows the error dialog, whose OK resets remaining devices.
        /// </summary>
        private void myMessageReceived_iot_SocketMuto(object sender, EventArgs_SocketMuto e)
        {
            aveiot.EnableCheckMuto(false);
            if (timerConfigurazione != null && timerConfigurazione.Enabled == true)
            {
                timerConfigurazione.Stop();
            }
            ErroreSettaggioDevice(Resources.GetString(Resource.String.msg_iot_connect_muto));
        }
        /// <summary>
        /// Waits the given milliseconds and then runs the action on the continuation thread, not
        /// necessarily the UI thread.
        /// </summary>
        public async Task DelayActionAsync(int delay, Action action)
        {
            await Task.Delay(delay);
            action.Invoke();
        }
        /// <summary>
        /// Builds ParArrCommandOrdered from the received list and starts sending, unless a firmware
        /// check or an empty result stops the run.
        /// </summary>
        private void AttivaProgrammazione()
        {
            int ErroreFwVersion = 0;
            this.ParArrCommandOrdered.Clear(); // assicuriamoci di resettare l'array prima del comando, per sicurezza.
            ParErrorCommand.Clear();
            // Orders devices by role: all FULL_NODE entries, then ROOT_NODE, then TEMPORARY_RC.
            // Entries of any other reported type are never queued.
            for (int iorder = 1; iorder <= 3; iorder++)
            {
                MeshDevice order = MeshDevice.FULL_NODE;
                if(iorder == 2)
                {
                    order = MeshDevice.ROOT_NODE;
                }
                else if (iorder == 3)
                {
                    order = MeshDevice.TEMPORARY_RC;
                }

                for (int i = 0; i < ParArrCommand.Count; i++)
                {
                    if (ParArrCommand[i].Item1 == order)
                    {
                        // Progress uses integer division over the whole received list; with 3
                        // queued out of 3 the texts get 33%, 66% and 100%.
                        int percentage = (100 * (ParArrCommandOrdered.Count+1)) / ParArrCommand.Count;
                        string extratext = "\n" + percentage.ToString() + "%";
                        ParArrCommand[i] = Tuple.Create(ParArrCommand[i].Item1, ParArrCommand[i].Item2, ParArrCommand[i].Item3+extratext, percentage, ParArrCommand[i].Item5, ParArrCommand[i].Item6);
                        ParArrCommandOrdered.Add(ParArrCommand[i]);

                        // Every queued device whose FwVer is below 86 is counted; any count above
                        // zero aborts the run before anything is sent.
                        if(ParArrCommand[i].Item6.FwVer < 86)
                        {
                            ErroreFwVersion ++;
                        }
                    }
                }
            }

            // The firmware error message gets the failing count in %1$s and the queued count in
            // %2$s, e.g. "1" of "3".
            if(ErroreFwVersion > 0)
            {
                GlobalValues.HideWait();
                string msgErr = Resources.GetString(Resource.String.msg_iot_fw_version_current);
                msgErr = msgErr.Replace("%1$s", ErroreFwVersion.ToString());
                msgErr = msgErr.Replace("%2$s", ParArrCommandOrdered.Count.ToString());
                ErroreSettaggioDevice(msgErr);
                return;
            }
            else if (ParArrCommandOrdered.Count <= 0)
            {
                // No device of the three queued roles was reported, so there is nothing to
                // program.
                GlobalValues.HideWait();
                ErroreSettaggioDevice(Resources.GetString(Resource.String.msg_iot_router_noone));
                return;
            }

            // The check is enabled before the first send; the first command goes out 4000 ms after
            // this call.
            aveiot.EnableCheckMuto(true);
            timerConfigurazione.Start();
        }
        /// <summary>
        /// One reply per router-change command. It records failures, then either schedules the next
        /// send or, once the queue is empty, moves to the final panel after 1500 ms.
        /// </summary>
        private void myMessageReceived_iot_RouterChange(object sender, EventArgs_MessageReceived_iot_RouterChange e)
        {
            // A failed device is only recorded; the remaining devices are still programmed.
            if(e.result == false)
            {
                ParErrorCommand.Add(Tuple.Create(e.dest, e.macAddr));
            }

            System.Console.WriteLine("Router CHANGE: " + e.macAddr);
            if (ParArrCommandOrdered.Count > 0)
            {
                timerConfigurazione.Start();
            }
            else
            { // FINE
                Action action = () => {
                    GlobalValues.HideWait();
                    GoToNextStep();
                };
                DelayActionAsync(1500, action);
            }
        }
        /// <summary>
        /// Counts an attempt and either schedules another one through timerTentativo or, when the
        /// limit is reached, hides the wait indicator and reports through DeviceNonTrovato. Returns
        /// whether another attempt was scheduled.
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
            else
            {
                timerTentativo.Start();
            }
            return true;
        }
        /// <summary>
        /// Stops the keep-alive before closing the connection, so no PONG is sent on a closed
        /// connection.
        /// </summary>
        private void Disconnetti()
        {
            timerPong.Stop();
            aveiot.Disconnect();
        }
        /// <summary>
        /// Shows a dialog listing the names in NetworkLocation.Utility.Wifi.WiFiNetworks; choosing
        /// one fills the SSID field through Listview_ItemClick. The returned task is not used by
        /// the caller.
        /// </summary>
        private Task<bool> DisplayWifiSSID()
        {
            var tcs = new TaskCompletionSource<bool>();

            View view = LayoutInflater.Inflate(Resource.Layout.wizard_wifi_devices, null);

            // set the custom layout
            ListView lv = (ListView)view.FindViewById(Resource.Id.WifiSelect);
            lv.ItemClick += Listview_ItemClick;
            // The adapter receives an array copy, while the click handler reads the live list by
            // the same position.
            string[] arr = NetworkLocation.Utility.Wifi.WiFiNetworks.ToArray();
            ArrayAdapter<string> adapter = new ArrayAdapter<string>(GlobalValues.mainVC, Android.Resource.Layout.SimpleListItem1, arr);
            using (var builder = new AlertDialog.Builder(GlobalValues.mainVC))
            {
                builder.SetTitle(Resources.GetString(Resource.String.dialog_wifinetwork_title2));
                builder.SetMessage(Resources.GetString(Resource.String.dialog_wifinetwork_text));
                builder.SetView(view);

                builder.SetNegativeButton(this.Activity.Resources.GetString(Resource.String.btn_annulla), delegate (object s, DialogClickEventArgs a)
                {
                    return;
                });

                dialogWifiSelectedSSID = builder.Create();
            }
         

            view.FindViewById<ListView>(Resource.Id.WifiSelect).Adapter = adapter;
            dialogWifiSelectedSSID.Show();


            return tcs.Task;
        }
        /// <summary>
        /// Copies the tapped network name into the SSID field and closes the picker dialog.
        /// </summary>
        void Listview_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            int mPosition = e.Position;
            txtSSID.Text = NetworkLocation.Utility.Wifi.WiFiNetworks[mPosition];

            e.View.Selected = true;
            if (dialogWifiSelectedSSID != null)
            {
                dialogWifiSelectedSSID.Dismiss();
            }
        }
        /// <summary>
        /// Updates the host activity's navigation controls each time the fragment is shown.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }
        //***********************************************************
        //**  ERRORI
        //***********************************************************
        private void DeviceNonTrovato()
        {
            // Runs when retries are exhausted. A failed access-point check shows the orange
            // not-found state with the verify button available again; a failed ROOT_NODE check
            // shows the ErroreRN message.
            this.Activity.RunOnUiThread(new Action(() =>
            {
                if (lastIOTCommand == IOTCommand.VerifyTEMP_RC)
                {
                    Disconnetti();
                    StatoAccessPoint(false, null, null);
                }
                else if (lastIOTCommand == IOTCommand.VerifyRN)
                {
                    Disconnetti();
                    WizardIOTSupport.ErroreRN(this.Activity);
                }
            }));
        }

        /// <summary>
        /// Uses dialog_wifinetwork_text1 with the stored SSID when one exists, otherwise the
        /// generic dialog_wifinetwork_text3.
        /// </summary>
        public void ErroreWiFi(FragmentActivity Activity)
        {
            Activity.RunOnUiThread(new Action(() => {
                String txt = String.Format(Resources.GetString(Resource.String.dialog_wifinetwork_text3));
                if (deviceEsistente.Ssid != null && deviceEsistente.Ssid.Length > 0) {
                    txt = String.Format(Resources.GetString(Resource.String.dialog_wifinetwork_text1)).Replace("%1$s", deviceEsistente.Ssid);
                }
                Toast.MakeText(GlobalValues.mainVC, txt, ToastLength.Long).Show();
            }));
        }
        /// <summary>
        /// Stops the check and the wait indicator, then shows a blocking alert. Dismissing it with
        /// OK resets the remaining queued devices and leaves the wizard.
        /// </summary>
        private void ErroreSettaggioDevice(String message)
        {
            aveiot.EnableCheckMuto(false);
            GlobalValues.HideWait();
            this.Activity.RunOnUiThread(new Action(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this.Activity);
                alert.SetTitle("Attenzione");
                alert.SetMessage(message);
                // The reset runs before the back stack is cleared, while this fragment still holds
                // the connection and the queue.
                alert.SetPositiveButton("OK", (senderAlert, args) => {
                    Comandi(IOTCommand.DeviceReset);
                    GlobalValues.mainVC.ClearBackStack();
                });
                alert.Show();
            }));
        }

        #region ==========>  SUPPORT

        /// <summary>
        /// Writes the new credentials and HasRouter = true into the installation, marks it with
        /// mustSendToCloud and replaces its record in the IoT address book.
        /// </summary>
        private void SaveImpianto()
        {
            List<deviceInfoIOT> iotbook = AddressBookManager.GetIOTBook();
            deviceInfoIOT ImpiantoAttivo = deviceEsistente;
            ImpiantoAttivo.Ssid = ParSSID;
            ImpiantoAttivo.Pwd = ParPWD;

            ImpiantoAttivo.HasRouter = true;
            ImpiantoAttivo.mustSendToCloud = true;

            // At most one old entry is removed per key: the first with the same MeshID, then the
            // first with the same RNMac. When a single entry matches both keys it is removed once.
            if (iotbook.Any(x => x.MeshID == ImpiantoAttivo.MeshID)) {
                iotbook.Remove(iotbook.First(x => x.MeshID == ImpiantoAttivo.MeshID));
            }

            if (iotbook.Any(x => x.RNMac == ImpiantoAttivo.RNMac))
            {
                iotbook.Remove(iotbook.First(x => x.RNMac == ImpiantoAttivo.RNMac));
            }

            // The updated installation is appended last, and the whole list is written back.
            iotbook.Add(ImpiantoAttivo);
            AddressBookManager.SaveIOTBook(iotbook);
        }

        #endregion <==========  SUPPORT

    }

      

    }
