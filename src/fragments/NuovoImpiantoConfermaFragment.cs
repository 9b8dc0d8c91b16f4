/*
 * Shows the outcome of creating a plant: the account, the code returned by the server, a type
 * description and an image. For type "3" with a known MAC address, it lets the user push cloud
 * settings to a local IOT device before saving. Constructor values are copied into Arguments and
 * read back in OnCreate, so they survive when the parameterless constructor re-creates the
 * fragment. The configure button requires Wi-Fi, then starts aveiot.OpenIOTCheck on a worker
 * thread with this fragment as listener, and onIdentifyIPAddress connects and sends the settings.
 * The cloud-parameters reply handler or the silent-socket handler ends the attempt with an alert
 * and a disconnect.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using AVEbusSharp.AVEDominaPlus;
using dominacloud_ios.ServiceClasses;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Xamarin.Essentials;

namespace DominaCloud.Fragments
{
    public class NuovoImpiantoConfermaFragment : Fragment, iOnIOTIpAddressListener
    {
        private string nome_impianto;
        private string codice_impianto;
        private string immagine_impianto;
        private string tipo_impianto;
        private string password_impianto;

        private TextView txtAccount;
        private TextView txtCodice;
        private TextView txtTipo;

        private ImageView imgImpianto;

        /// <summary>
        /// A non-null RNMacAddress, together with type "3", decides whether the IOT configuration
        /// path is offered and whether it can start.
        /// </summary>
        public string RNMacAddress;
        public string IPAddress;

        private Button btnIOTConfigura;
        private Button btnSave;

        /// <summary>
        /// This single device-connection object is shared by the configure path, the listener
        /// callback and both event handlers.
        /// </summary>
        private AveIOT aveiot = new AveIOT();

        /// <summary>
        /// This parameterless constructor is used when the fragment is re-created, and the fields
        /// are then filled from Arguments in OnCreate.
        /// </summary>
        public NuovoImpiantoConfermaFragment()
        {
        }

        public NuovoImpiantoConfermaFragment(string immagine, string nome, string tipo, string codice, string password, string _IPAddress=null, string _RNMacAddress=null)
        {
            immagine_impianto = immagine;
            nome_impianto = nome;
            codice_impianto = codice;
            tipo_impianto = tipo;
            password_impianto = password;
            IPAddress = _IPAddress;
            RNMacAddress = _RNMacAddress;

            // Every value is mirrored into the Bundle under the same keys that OnCreate reads.
            Arguments = new Bundle();
            Arguments.PutString("immagine_impianto", immagine_impianto);
            Arguments.PutString("nome_impianto", nome_impianto);
            Arguments.PutString("tipo_impianto", tipo_impianto);
            Arguments.PutString("codice_impianto", codice_impianto);
            Arguments.PutString("password_impianto", password_impianto);
            Arguments.PutString("IPAddress", IPAddress);
            Arguments.PutString("RNMacAddress", RNMacAddress);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (Arguments != null)
            {
                immagine_impianto = Arguments.GetString("immagine_impianto");
                nome_impianto = Arguments.GetString("nome_impianto");
                tipo_impianto = Arguments.GetString("tipo_impianto");
                codice_impianto = Arguments.GetString("codice_impianto");
                password_impianto = Arguments.GetString("password_impianto");
                IPAddress = Arguments.GetString("IPAddress");
                RNMacAddress = Arguments.GetString("RNMacAddress");
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.nuovo_impianto_conferma_page, container, false);

            // These handlers receive the device's cloud-parameter replies and its silent-socket
            // notices for the configuration attempt.
            aveiot.dominaPlus.MessageReceived_iot_GetCloudParameters += myMessageReceived_iot_GetCloudParameters;
            aveiot.Handler_SocketMuto += myMessageReceived_iot_SocketMuto;

            txtAccount = view.FindViewById<TextView>(Resource.Id.textview_impianto_result_account);
            // The value is appended to the label text already in the layout, on a new line.
            txtAccount.Text += "\n" + GlobalValues.username;
            txtCodice = view.FindViewById<TextView>(Resource.Id.textview_impianto_result_codice);
            txtCodice.Text += "\n" + codice_impianto;
            txtTipo = view.FindViewById<TextView>(Resource.Id.textview_impianto_result_tipo);
            txtTipo.Text = "";

            // Type codes "0" to "3" each choose a text, and any other value leaves the type label
            // empty.
            if (tipo_impianto.Equals("0"))
                txtTipo.SetText(Resource.String.result_plan_tipo_result_0);
            else if (tipo_impianto.Equals("1"))
                txtTipo.SetText(Resource.String.result_plan_tipo_result_1);
            else if (tipo_impianto.Equals("2"))
                txtTipo.SetText(Resource.String.result_plan_tipo_result_2);
            else if (tipo_impianto.Equals("3"))
            {
                // The printf-style placeholders are replaced by hand: "%1$s" becomes the plant
                // code and "%2$s" the plant name.
                string mess = Resources.GetString(Resource.String.result_plan_tipo_result_3).Replace("%1$s", codice_impianto).Replace("%2$s", nome_impianto);
                txtTipo.Text = mess;
            }

            imgImpianto = view.FindViewById<ImageView>(Resource.Id.impianti_view_immagine);

            // Finds the drawable by its field name through reflection, for example
            // "impianto_tipo_3" reads Resource.Drawable.impianto_tipo_3.
            var field_id = typeof(Resource.Drawable).GetField(immagine_impianto);
            int immagine_resource = (int)field_id.GetValue(null);
            imgImpianto.SetImageResource(immagine_resource);

            btnSave = view.FindViewById<Button>(Resource.Id.result_plan_btn_save);

            btnSave.Click += (sender, e) => {
                GlobalValues.mainVC.ClearBackStack();
            };

            btnIOTConfigura = view.FindViewById<Button>(Resource.Id.button_result_plan_iot_config);
            // Hidden by default. It is shown below only for an IOT plant whose MAC address is
            // known.
            btnIOTConfigura.Visibility = ViewStates.Gone;
            btnIOTConfigura.Click += (sender, e) => {

                var profiles = Connectivity.ConnectionProfiles;
                // Configuration starts only when Wi-Fi is among the active connection profiles,
                // and otherwise only a toast is shown.
                if (profiles.Contains(ConnectionProfile.WiFi) == false)
                {
                    ErroreWiFi();
                }
                else
                {
                    ConfiguraImpianto();
                }
            };

            if (tipo_impianto.Equals("3") && RNMacAddress != null)
            {
                // Save stays hidden until the device confirms the cloud settings, and the
                // GetCloudParameters handler then swaps the two buttons back.
                btnSave.Visibility = ViewStates.Gone;
                btnIOTConfigura.Visibility = ViewStates.Visible;
            }

            GlobalValues.mainVC.ShowBack(false);
            // Hides the soft keyboard that may still be open from the previous password page.
            InputMethodManager imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);

            return view;
        }

        private void ErroreWiFi()
        {
            // Posts the toast to the UI thread, so the method can be called from any thread.
            Activity.RunOnUiThread(() => {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.error_wifi_not_connected, ToastLength.Long).Show();
            });
        }

        public void ConfiguraImpianto()
        {
            // Closes any earlier session before starting a new check, so repeated presses do not
            // stack up connections.
            aveiot.Disconnect();
            GlobalValues.ShowWait("Loading");

            if (RNMacAddress != null)
            {
                // The check runs on its own thread, so the UI thread is not blocked while the
                // device is being probed.
                Thread t1 = new Thread(() => aveiot.OpenIOTCheck(IPAddress, RNMacAddress, codice_impianto, this));
                t1.Start();
            }
        }

        /// <summary>
        /// Only a non-empty, non-cloud address is used. After a successful connect it enables the
        /// silent-socket check, sends the enable flag, host, plant code and password, and returns
        /// early. Every other path, including a failed connect, shows error 4 and disconnects.
        /// </summary>
        public void onIdentifyIPAddress(string ipAddress, bool isCloud)
        {
            if (ipAddress != null && isCloud == false && ipAddress != "")
            {
                bool iot_connessione = aveiot.ConnectEvent(ipAddress, 4000);
                if (iot_connessione == false)
                {
                    Console.WriteLine("ERRORE");
                }
                else
                {
                    Console.WriteLine("CONNECTED");
                    aveiot.EnableCheckMuto(true);
                    aveiot.CallEvent(aveiot.dominaPlus.CreateMessage_IOT_SetCloudParameters(true, "cloudserver.example", codice_impianto, password_impianto));
                    return;
                }
            }

            ShowAlert(Resource.String.result_plan_iot_keycode_error, Resource.String.result_plan_iot_keycode_error_4);
            AveIOTDisconnect();
        }

        private void myMessageReceived_iot_GetCloudParameters(object sender, EventArgs_MessageReceived_iot_GetCloudParameters e)
        {
            // Success requires the reply to echo everything that was sent: a true result, the same
            // plant code, the same password, the same host string, and enable set. The UI changes
            // are posted to the UI thread.
            if (e.result && e.plantCode == codice_impianto && e.pwd == password_impianto && e.ipAddr == "cloudserver.example" && e.enable)
            {
                ShowAlert(Resource.String.keycode_connection_result, Resource.String.keycode_connection_result_2);
                AveIOTDisconnect();

                Activity.RunOnUiThread(() => {
                    string mess = Resources.GetString(Resource.String.result_plan_tipo_result_3_config).Replace("%1$s", codice_impianto).Replace("%2$s", nome_impianto);
                    txtTipo.Text = mess;
                    btnSave.Visibility = ViewStates.Visible;
                    btnIOTConfigura.Visibility = ViewStates.Gone;
                });
            }
            else
            {
                // Any mismatch in the reply ends the attempt with a disconnect and error 2.
                AveIOTDisconnect();
                ShowAlert(Resource.String.result_plan_iot_keycode_error, Resource.String.result_plan_iot_keycode_error_2);
            }
        }

        private void myMessageReceived_iot_SocketMuto(object sender, EventArgs_SocketMuto e)
        {
            // A silent-socket event ends the attempt: checking is turned off, the connection is
            // closed, and error 3 is shown.
            aveiot.EnableCheckMuto(false);
            AveIOTDisconnect();
            ShowAlert(Resource.String.result_plan_iot_keycode_error, Resource.String.result_plan_iot_keycode_error_3);
        }

        /// <summary>
        /// Shared by every ending path. It hides the wait indicator first, then closes the device
        /// connection.
        /// </summary>
        private void AveIOTDisconnect()
        {
            GlobalValues.HideWait();
            aveiot.Disconnect();
        }

        /// <summary>
        /// Stops silent-socket checking and hides the wait indicator, then builds the alert on the
        /// UI thread, because its callers include event handlers and the listener callback. The
        /// message resource is formatted with the plant code and name as its first and second
        /// arguments.
        /// </summary>
        private void ShowAlert(int title_resource, int message_resource)
        {
            aveiot.EnableCheckMuto(false);

            GlobalValues.HideWait();

            Activity.RunOnUiThread(() =>
            {
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this.Activity);
                alert.SetTitle(this.Activity.Resources.GetString(title_resource));
                alert.SetMessage(this.Activity.Resources.GetString(message_resource, codice_impianto, nome_impianto));
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                });

                alert.Show();
            });
        }
    }
}
