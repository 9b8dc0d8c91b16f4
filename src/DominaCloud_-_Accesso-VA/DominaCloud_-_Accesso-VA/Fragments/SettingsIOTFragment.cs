/*
 * Shows the settings actions for one IOT wireless device, identified by its MAC address. It
 * enables or hides buttons based on local address-book data and, when logged in, cloud data. Two
 * flows run in the background over a single AveIOT connection: renaming the plant and taking
 * ownership with a PIN. Each flow sets bSetNomeImpianto, shows a wait indicator and starts a
 * thread that calls OpenIOTCheck with this fragment as listener. onIdentifyIPAddress then
 * connects, sends one message and starts timerConfiguraIOT; a timer handler or the
 * network-configuration event ends the flow, disconnects and shows an alert. The other buttons
 * open other fragments on the back stack or edit the stored IP address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Xamarin.Essentials;
using dominacloud_ios.ServiceClasses;
using AVEbusSharp.AVEDominaPlus;
using Newtonsoft.Json;
using Fragment = AndroidX.Fragment.App.Fragment;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;

namespace DominaCloud.Fragments
{
    /// <summary>
    /// Implements iOnIOTIpAddressListener so the fragment itself can be passed to OpenIOTCheck, and
    /// onIdentifyIPAddress receives the resolved address.
    /// </summary>
    public class SettingsIOTFragment : Fragment, iOnIOTIpAddressListener
    {

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        /// <summary>
        /// The device these settings belong to. Its MACAddress is the key used to find entries in
        /// the IOT address book.
        /// </summary>
        deviceInfo deviceInfo;
        /// <summary>
        /// One connection object is reused by both background flows. Each flow calls Disconnect on
        /// it first, so a previous session is closed before a new one starts.
        /// </summary>
        AveIOT aveiot = new AveIOT();
        /// <summary>
        /// Holds the name the user accepted. The timer handler reads it later on a timer thread,
        /// after the dialog is gone.
        /// </summary>
        string NomeImpiantoIOT = "";
        /// <summary>
        /// Holds the PIN entered for the ownership request. onIdentifyIPAddress sends it once the
        /// connection is open.
        /// </summary>
        string PinIOT = "";
        /// <summary>
        /// Stays null when the device is in neither the local IOT book nor the cloud. Most actions
        /// check it and show an error toast when it is null.
        /// </summary>
        deviceInfoIOT deviceIOT;
        /// <summary>
        /// A new timer replaces this one on every successful connect. Its handlers stop or close it
        /// so it fires only once.
        /// </summary>
        System.Timers.Timer timerConfiguraIOT;
        Boolean enableRequestCode = false;

        string RNMacAddress = null;
        string MeshIDIOT = null;
        /// <summary>
        /// Selects the branch in onIdentifyIPAddress. True runs the rename flow and false runs the
        /// ownership/PIN flow. It must be set before the worker thread starts.
        /// </summary>
        Boolean bSetNomeImpianto = false;
        Button btnProprietario;
        Button btnAdd;

        public SettingsIOTFragment(deviceInfo _deviceInfo)
        {
            this.deviceInfo = _deviceInfo;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.layout_settings_iot, container, false);

            Android.Widget.Button btnCreateCode = (Android.Widget.Button)view.FindViewById(Resource.Id.btnCreateCode);
            btnCreateCode.Click += delegate { doCreateCode(); };
            // A device saved from a search but not yet linked to a plant cannot create a plant
            // code, so the button is greyed and disabled.
            if (deviceInfo.isLocaleSalvatodaRicerca() && deviceInfo.Impianto == null)
            {
                btnCreateCode.SetBackgroundResource(Resource.Drawable.button_grey);
                btnCreateCode.Enabled = false;
            }

            btnAdd = (Android.Widget.Button)view.FindViewById(Resource.Id.btnAdd);
            btnAdd.Click += delegate { doWizard(); };
            // Adding is allowed only for a complete local entry or for a device already linked to
            // a plant.
            if (!deviceInfo.isLocaleCompleto() && deviceInfo.Impianto == null)
            {
                btnAdd.SetBackgroundResource(Resource.Drawable.button_grey);
                btnAdd.Enabled = false;
            }

            Android.Widget.Button btnCambiaNomeImpianto = (Android.Widget.Button)view.FindViewById(Resource.Id.btnCambiaNomeImpianto);
            btnCambiaNomeImpianto.Click += delegate { doCambiaNomeImpianto(); };

            Android.Widget.Button btnImpostaRete = (Android.Widget.Button)view.FindViewById(Resource.Id.btnImpostaRete);
            btnImpostaRete.Click += delegate { doImpostaRete(); };


            btnProprietario = (Android.Widget.Button)view.FindViewById(Resource.Id.btnProprietario);
            // Hidden by default. It is shown only in the same case that disables code creation:
            // saved from a search with no plant.
            btnProprietario.Visibility = Android.Views.ViewStates.Gone;
            btnProprietario.Click += delegate { doDiventaProprietario(); };
            if (deviceInfo.isLocaleSalvatodaRicerca() && deviceInfo.Impianto == null) {
                    btnProprietario.Visibility = ViewStates.Visible;
            }


            Android.Widget.Button btnCambiaRouter = (Android.Widget.Button)view.FindViewById(Resource.Id.btnCambiaRouter);
            btnCambiaRouter.Click += delegate { doCambiaRouter(); };


            // Set even when no IOT record exists, so renaming can still try to connect using only
            // the MAC address.
            RNMacAddress = deviceInfo.MACAddress;

            List<deviceInfoIOT> bookIOT = AddressBookManager.GetIOTBook();
            // Exists is checked first, so the First call below cannot throw for a missing entry.
            if (bookIOT.Exists(x => x.RNMac == deviceInfo.MACAddress))
            {
                deviceIOT = bookIOT.First(x => x.RNMac == deviceInfo.MACAddress);

            }

            //se non in lan provo a prendere da cloud



            if (deviceIOT== null && GlobalValues.loggedIn && deviceInfo.Impianto != null)
            {
                // Cloud fallback, used only when nothing matched locally, the user is logged in
                // and the device belongs to a plant.
                deviceIOT = AveIOT.GetIOTCloudData(deviceInfo.MACAddress);
            }

            if (deviceIOT != null)
            {
                RNMacAddress = deviceInfo.MACAddress;
                MeshIDIOT = deviceIOT.MeshID;

                // The router button label reflects whether the record reports a router. Without a
                // record the button is disabled, because doCambiaRouter needs deviceIOT.
                if (deviceIOT.HasRouter)
                    btnCambiaRouter.SetText(Resource.String.labelhasRouter);
                else
                    btnCambiaRouter.SetText(Resource.String.labelnoRouter);
            }
            else
            {
                btnCambiaRouter.SetBackgroundResource(Resource.Drawable.button_grey);
                btnCambiaRouter.Enabled = false;
            }



            return view;
        }

        public void doCreateCode()
        {
            Boolean valid = true;
            // The checks below run in order and the first failing one sets the message. For
            // example, a logged-in user with a router-equipped record whose device already has
            // Impianto "X" gets errNoImpiantoIOT.
            int errorMessage = Resource.String.errNoLogin;

            if (!GlobalValues.loggedIn)
            {
                valid = false;
                errorMessage = Resource.String.errNoLogin;
            }
            else if (deviceIOT == null)
            {
                valid = false;
                errorMessage = Resource.String.errNoImpiantoIOT;
            }
            else if (!deviceIOT.HasRouter)
            {
                valid = false;
                errorMessage = Resource.String.errRouter;
            }
            else
            {
                // Only a device not yet linked to a plant may create a new plant code.
                if (deviceInfo.Impianto == null)
                {
                    valid = true;
                }
                else
                {
                    valid = false;
                    errorMessage = Resource.String.errNoImpiantoIOT;

                }
            }

            if (!valid)
            {
                Toast.MakeText(Activity, errorMessage, ToastLength.Long).Show();
                return;
            }

            FragmentTransaction transaction = this.FragmentManager.BeginTransaction();

            // Opens the password step for a new plant of type "3", passing the device's local IP
            // address and MAC address.
            NuovoImpiantoPasswordFragment pwdFragment = new NuovoImpiantoPasswordFragment("3", "IOT Wireless", "impianto_tipo_3", deviceInfo.LocalIpAddress, RNMacAddress);
            transaction.Replace(Resource.Id.output_view, pwdFragment);
            transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
            transaction.AddToBackStack(null);
            transaction.Commit();

        }

        public void doWizard()
        {

            if (deviceIOT == null)
            {
                Toast.MakeText(Activity, Resource.String.errNoMCS, ToastLength.Long).Show();
                return;
            }

            FragmentTransaction transaction = this.FragmentManager.BeginTransaction();


            // Opens the wizard with the found record and an empty string as the second argument.
            WizardIOT nextFragment = new WizardIOT(deviceIOT,"");

            transaction.Replace(Resource.Id.output_view, nextFragment);
            transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
            transaction.AddToBackStack(null);
            transaction.Commit();
        }

        public void doCambiaNomeImpianto()
        {
            // RNMacAddress comes from deviceInfo.MACAddress in OnCreateView, so this only fails
            // when the device has no MAC address.
            if (RNMacAddress == null)
            {
                Toast.MakeText(Activity, Resource.String.errNoMCS, ToastLength.Long).Show();
                return;
            }


            var profiles = Connectivity.ConnectionProfiles;

            // Renaming talks to the device on the local network, so a WiFi connection profile is
            // required before the dialog is even shown.
            if (!profiles.Contains(ConnectionProfile.WiFi))
            {
                ErroreWiFi();
                return;
            }


            EditText et = new EditText(Activity);
            et.SetText(deviceInfo.friendlyDesc, TextView.BufferType.Editable);

            AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
            alert.SetTitle(Resources.GetString(Resource.String.labelInputNomeImpianto));
            alert.SetView(et);
            alert.SetPositiveButton(Activity.Resources.GetString(Resource.String.btnOk), (senderAlert, args) =>
            {
                string nomeImpianto = et.Text.Trim();

                // The trimmed name must be 1 to 14 characters of letters, digits, space,
                // underscore or hyphen. "Casa Mare-1" (11 characters) passes. "Casa.Mare" fails on
                // the dot, and a 15-character name fails on length. char.IsLetterOrDigit also
                // accepts non-ASCII letters such as accented ones.
                Boolean valid = (nomeImpianto.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-') &&
                nomeImpianto.Length <= 14 && nomeImpianto.Length > 0);

                if (!valid)
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.errNomeImpianto, ToastLength.Long).Show();

                }
                else
                {
                    ConfiguraImpianto(nomeImpianto);
                }

            });
            alert.SetNegativeButton(Activity.Resources.GetString(Resource.String.btnCancel), (senderAlert, args) =>
            {

            });
            alert.Show();
            et.RequestFocus();


        }


        void ErroreWiFi()
        {
            Activity.RunOnUiThread(() =>
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.errNoWifi, ToastLength.Long).Show();
            });
        }
        public void ConfiguraImpianto(string NomeImpianto)
        {
            // The flag and name are stored before the thread starts, because onIdentifyIPAddress
            // reads both on another thread.
            bSetNomeImpianto = true;
            NomeImpiantoIOT = NomeImpianto;
            aveiot.Disconnect();


            GlobalValues.ShowWait("Loading");


            if (RNMacAddress != null)
            {
                // OpenIOTCheck runs off the UI thread so the wait indicator stays responsive. The
                // wait is hidden later by ShowAlert or AveIOTDisconnect.
                Thread LooperThread = new Thread(() =>
                {
                    aveiot.OpenIOTCheck(deviceInfo.LocalIpAddress, RNMacAddress, deviceInfo.Impianto, this);
                });
                LooperThread.Start();
            }


            return;


        }
        public void onIdentifyIPAddress(String ipAddress, Boolean isCloud)

        {

            // A null, empty or cloud-only result counts as a failure, because both flows need a
            // direct local connection to the device.
            if (ipAddress == null || isCloud || ipAddress == "")
            {
                ShowAlert(Resource.String.labelErrConnessioneIOT, Resource.String.errConnessioneIOT);
                AveIOTDisconnect();
                return;

            }
            else
            {

                // The resolved address and 4000 are passed to ConnectEvent. The flows continue
                // only when it reports a connection.
                Boolean connected = aveiot.ConnectEvent(ipAddress, 4000);
                if (connected)
                {
                    System.Console.WriteLine("CONNECTED");
                    if (bSetNomeImpianto)
                    {
                        aveiot.EnableCheckMuto(false);
                        // Sends the set-plant-name command. No reply is awaited here; the 3000 ms
                        // timer below completes the flow.
                        aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_SetPlantName(NomeImpiantoIOT));


                        timerConfiguraIOT = new System.Timers.Timer();
                        timerConfiguraIOT.Interval = 3000;
                        timerConfiguraIOT.Elapsed += timerConfigurazione_Enlapsed;
                        timerConfiguraIOT.Start();

                    }
                    else
                    {
                        // Removing the handler before adding it keeps exactly one subscription
                        // when the ownership flow is repeated on the same aveiot instance.
                        aveiot.dominaPlus.MessageReceived_iot_GetNetworkConfigurationParameters -= myMessageReceived_iot_GetNetworkConfiguration;
                        aveiot.dominaPlus.MessageReceived_iot_GetNetworkConfigurationParameters += myMessageReceived_iot_GetNetworkConfiguration;
                        // Requests the secure network parameters, authenticated with the PIN the
                        // user entered.
                        aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_GetSecureNetworkConfigurationParameters(PinIOT));

                        // Acts as a timeout. If no configuration reply arrives within 5000 ms,
                        // timerConfigurazione_Enlapsed_Owner reports a connection error.
                        timerConfiguraIOT = new System.Timers.Timer();
                        timerConfiguraIOT.Interval = 5000;
                        timerConfiguraIOT.Elapsed += timerConfigurazione_Enlapsed_Owner;
                        timerConfiguraIOT.Start();

                    }

                 }
                else
                {
                    System.Console.WriteLine("ERRORE");


                    ShowAlert(Resource.String.labelErrConnessioneIOT, Resource.String.errConnessioneIOT);
                    AveIOTDisconnect();
                }
            }
        }

        protected void timerConfigurazione_Enlapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer repeats by default, so it is stopped first to make the rename
            // completion run only once.
            timerConfiguraIOT.Stop();



            SaveNomeImpianto(NomeImpiantoIOT);

            // friendlyDesc must be updated before SaveNomeImpiantoCloud, because that method sends
            // deviceInfo.friendlyDesc as the new name.
            deviceInfo.friendlyDesc = NomeImpiantoIOT;

            if (GlobalValues.loggedIn && deviceInfo.Impianto != null)
            {
                // The cloud is updated only for a device linked to a plant while logged in. On
                // failure, the device and local book keep the new name and the alert reports the
                // cloud error.
                if (!SaveNomeImpiantoCloud())
                {
                    AveIOTDisconnect();
                    ShowAlert(Resource.String.labelOKIOT, Resource.String.labelErrCloudName);
                    return;
                }
                
            }
            AveIOTDisconnect();

  
            ShowAlert(Resource.String.labelOKComandoIOT, Resource.String.labelOKIOT);


        }

        protected void timerConfigurazione_Enlapsed_Owner(object sender, ElapsedEventArgs e)
        {
            // Reached when no network-configuration reply arrived in time, so the ownership
            // attempt is reported as a connection error.
            timerConfiguraIOT.Stop();


                AveIOTDisconnect();
                ShowAlert(Resource.String.labelErrConnessioneIOT, Resource.String.errConnessioneIOT);

        }


        Boolean SaveNomeImpiantoCloud()
        {

            // Sends the user's email, the plant code and the new name as the request parameters.
            var dictionary = new Dictionary<string, string>();
            dictionary.Add("email", GlobalValues.username);
            dictionary.Add("plantCode", deviceInfo.Impianto);
            dictionary.Add("newPlantName", deviceInfo.friendlyDesc);


            try
            {
                string appservercallresult = GlobalValues.sendGetMessageToServer(dictionary, null, GlobalValues.remoteChangePlantNameSave);



                // An empty response counts as failure and falls through to the final return false.
                if (appservercallresult != "")
                {
                    Dictionary<String, String> ret = JsonConvert.DeserializeObject<Dictionary<String, String>>(appservercallresult);
                    // Success requires a "result" value equal to "ok" in any letter case. For
                    // example, {"result":"OK"} returns true and {"result":"error"} returns false.
                    // A reply without "result" or invalid JSON throws, and the catch turns that
                    // into false.
                    if (ret["result"].ToLower() == "ok")
                    {
                        return true;
                    }
                }

            }
            catch (Exception)
            {
                return false;
            }


            return false;
        }



        
        void SaveNomeImpianto(string NomeImpianto)
        {
            List<deviceInfoIOT> book = AddressBookManager.GetIOTBook();



            // Every entry whose RNMac matches is renamed. When nothing matches, the book is saved
            // back unchanged.
            foreach (deviceInfoIOT device in book)
            {
                if (device.RNMac == RNMacAddress)
                    device.NomeImpianto = NomeImpianto;
            }



            AddressBookManager.SaveIOTBook(book);


        }
        void AveIOTDisconnect()
        {
            // Hides the wait indicator as well as closing the connection, so every flow that ends
            // through here clears the spinner.
            GlobalValues.HideWait();
            aveiot.Disconnect();


        }
        void ShowAlert(int title_resource, int message_resource)
        {
            // HideWait runs on the calling thread, often a timer or worker thread. The dialog
            // itself is built on the UI thread through RunOnUiThread.
            GlobalValues.HideWait();

            Activity.RunOnUiThread(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(Activity);

                alert.SetTitle(Activity.Resources.GetString(title_resource));
                alert.SetMessage(Activity.Resources.GetString(message_resource));

                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {

                });
                alert.Show();
            });


        }

        void doImpostaRete()
        {
            if (deviceIOT == null)
            {
                Toast.MakeText(Activity, Resource.String.errNoMCS, ToastLength.Long).Show();
                return;
            }

            // Editing the IP is allowed only for a device with no plant whose record reports a
            // router. Otherwise an information dialog shows errNoImpiantoIOTRouter.
            Boolean valid = true;
            int errorMessage = Resource.String.errNoImpiantoIOTRouter;

            if (deviceInfo.Impianto != null)
            {
                valid = false;
            }
            else if (!deviceIOT.HasRouter)
            {
                valid = false;

            }

            var szPIN = "";
            // For an unlinked, complete local entry, the PIN joins parts 0, 2 and 4 of a six-part
            // MeshID. For example, "A1:B2:C3:D4:E5:F6" gives "A1C3E5". Any other part count shows
            // no PIN.
            if (deviceInfo.Impianto == null && deviceInfo.isLocaleCompleto() && MeshIDIOT!=null)
            {
                var sz = MeshIDIOT.Split(":");
                if (sz.Length == 6)
                {
                    szPIN = "\nPIN: " + sz[0] + sz[2] + sz[4];
                }
            }

            // Missing SSID or MeshID values are shown as "-" so the message never contains an
            // empty field.
            var szSSID = "SSID: " + (deviceIOT.Ssid!=null ? deviceIOT.Ssid : "-") + "\nMeshID: " + (deviceIOT.MeshID != null ? deviceIOT.MeshID : "-");

            if (!valid)
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(GlobalValues.mainVC);


                AlertDialog dialog = alert.Create();
                dialog.SetTitle(this.GetString(Resource.String.labelErrConnessioneIOT));
                // The error dialog also lists the current IP address, which the edit dialog
                // instead puts in the text field.
                dialog.SetMessage(szSSID + "\nMACAddress: " + deviceInfo.MACAddress + "\nIPAddress: " + deviceInfo.LocalIpAddress + szPIN  + "\n\n" + this.GetString(errorMessage));
                dialog.SetButton("OK", (c, ev) =>
                {

                });
                dialog.Show();

                return;
            }

            EditText et = new EditText(Activity);
            et.SetText(deviceInfo.LocalIpAddress, TextView.BufferType.Editable);

            AlertDialog.Builder alertIP = new AlertDialog.Builder(Activity);
            alertIP.SetTitle(Activity.Resources.GetString(Resource.String.labelInputIPAddress));
            alertIP.SetView(et);
            alertIP.SetMessage(szSSID + "\nMACAddress: " + deviceInfo.MACAddress + szPIN + "\n" + Activity.Resources.GetString(Resource.String.labelInputIPAddressCer) + ":");
            alertIP.SetPositiveButton(Activity.Resources.GetString(Resource.String.btnOk), (senderAlert, args) =>
            {
                string ipAddress = et.Text.Trim();

                IPAddress address;
                // IPAddress.TryParse accepts IPv4 and IPv6, including short forms, so "5" parses
                // as 0.0.0.5. The trimmed text, not the parsed form, is passed on.
                bool isIP = IPAddress.TryParse(ipAddress, out address);

                if (isIP)
                {
                    ConfermaImpostazioniRete(ipAddress);
                }
                else
                {
                    Toast.MakeText(Activity, Resource.String.errIPAdd, ToastLength.Long).Show();
                }

            });

            alertIP.SetNegativeButton(Activity.Resources.GetString(Resource.String.btnCancel), (senderAlert, args) =>
            {

            });
            alertIP.Show();
            et.RequestFocus();
        }
        public void ConfermaImpostazioniRete(string ipAddress)
        {
            // Asks for a second confirmation showing the entered address. Only OK leads to
            // ModificaImpostazioniRete.
            Activity.RunOnUiThread(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(Activity);

                alert.SetTitle(Activity.Resources.GetString(Resource.String.labelErrConnessioneIOT));
                alert.SetMessage(Activity.Resources.GetString(Resource.String.labelInserimentoIPAddress, ipAddress));

                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    ModificaImpostazioniRete(ipAddress);

                });

                alert.SetNegativeButton(Activity.Resources.GetString(Resource.String.btnCancel), (senderAlert, args) =>
                {

                });
                alert.Show();
            });



        }

        public void ModificaImpostazioniRete(string ipAddress)
        {
            List<deviceInfoIOT> book = AddressBookManager.GetIOTBook();

            // Updates every book entry with this device's MAC address. It also updates
            // deviceInfo.LocalIpAddress, so later OpenIOTCheck calls use the new address. Nothing
            // changes when no entry matches.
            foreach (deviceInfoIOT device in book.ToList())
            {
                if (deviceInfo.MACAddress == device.RNMac)
                {
                    device.IpAddress = ipAddress;
                    deviceInfo.LocalIpAddress = ipAddress;
                }
            }

            AddressBookManager.SaveIOTBook(book);

            Activity.RunOnUiThread(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(Activity);

                alert.SetTitle(Activity.Resources.GetString(Resource.String.labelErrConnessioneIOT));
                alert.SetMessage(Activity.Resources.GetString(Resource.String.labelIPAddressChanged, ipAddress));

                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {

                });
                alert.Show();
            });
        }

        public void doCambiaRouter()
        {

            if (deviceIOT == null)
            {
                Toast.MakeText(Activity, Resource.String.errNoMCS, ToastLength.Long).Show();
                return;
            }

            FragmentTransaction transaction = this.FragmentManager.BeginTransaction();

            // The router wizard receives the record directly, which is why a null deviceIOT is
            // rejected above.
            WizardRouterIOT wizardRouterFragment = new WizardRouterIOT(deviceIOT);
            transaction.Replace(Resource.Id.output_view, wizardRouterFragment);
            transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
            transaction.AddToBackStack(null);
            transaction.Commit();
        }

        public void doDiventaProprietario()
        {
            var profiles = Connectivity.ConnectionProfiles;

            // The ownership request also needs a local connection, so WiFi is checked before
            // asking for the PIN.
            if (!profiles.Contains(ConnectionProfile.WiFi))
            {
                ErroreWiFi();
                return;
            }


            Activity.RunOnUiThread(() =>
            {
                EditText et = new EditText(Activity);
            et.SetText("", TextView.BufferType.Editable);


            AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
            alert.SetTitle(Resource.String.labelInputPIN);
            alert.SetView(et);
            alert.SetMessage(base.Resources.GetString(Resource.String.labelHowToPIN));
            alert.SetPositiveButton(Activity.Resources.GetString(Resource.String.btnOk), (senderAlert, args) =>
            {
                string pin = et.Text.Trim();

                // The only rule for the PIN is that it is not empty after trimming.
                Boolean valid = (pin.Length > 0);

                if (!valid)
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.errPIN, ToastLength.Long).Show();

                }
                else
                {
                    ConfiguraPIN(pin);
                }

            });
            alert.SetNegativeButton(Activity.Resources.GetString(Resource.String.btnCancel), (senderAlert, args) =>
            {

            });
            alert.Show();
            et.RequestFocus();

    }); 

        }

        public void ConfiguraPIN(string pin)
        {
            // Clearing the flag routes onIdentifyIPAddress to the ownership branch, which sends
            // PinIOT.
            bSetNomeImpianto = false;
            PinIOT = pin;
            aveiot.Disconnect();


            GlobalValues.ShowWait("Loading");


            if (RNMacAddress != null)
            {
                Thread LooperThread = new Thread(() =>
                {
                    aveiot.OpenIOTCheck(deviceInfo.LocalIpAddress, RNMacAddress, deviceInfo.Impianto, this);
                });
                LooperThread.Start();
            }
           


        }


        void SalvaMeshID(string meshID, string SSID, string password)
        {
            List<deviceInfoIOT> book = AddressBookManager.GetIOTBook();

            // Stores the mesh ID, SSID and password from the device reply in every book entry with
            // the same MAC address, then saves the book.
            foreach (deviceInfoIOT device in book.ToList())
            {
                if (deviceInfo.MACAddress == device.RNMac)
                {
                    device.MeshID = meshID;
                    device.Ssid = SSID;
                    device.Pwd = password;

                }
            }

            AddressBookManager.SaveIOTBook(book);

        }
        private void myMessageReceived_iot_GetNetworkConfiguration(object sender, EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters e)
        {
            // Closing the timer keeps the 5000 ms timeout from also reporting an error after this
            // reply has arrived.
            timerConfiguraIOT.Close();

            AveIOTDisconnect();
            // On success, the owner button is hidden and Add is enabled on the UI thread, then the
            // returned credentials are saved locally.
            if (e.result)
            {
                Activity.RunOnUiThread(() =>
                {                
                    btnProprietario.Visibility = Android.Views.ViewStates.Gone;
                    btnAdd.SetBackgroundResource(Resource.Drawable.button_blue);
                    btnAdd.Enabled = true;
               });

                SalvaMeshID(e.meshId, e.ssid, e.password);
                ShowAlert(Resource.String.labelOKIOT, Resource.String.labelImpiantoIOTOwner);
                
            }
            else
            {
                ShowAlert(Resource.String.errKO, Resource.String.errImpiantoIOTOwner);
                return;
            }

        }

        public override void OnResume()
        {
            base.OnResume();

            // Runs each time the fragment returns to the foreground, including after going back
            // from the fragments opened with AddToBackStack, so the main screen controls are set
            // again.
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

    }
}
