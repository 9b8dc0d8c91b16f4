/*
 * Asks for a plant name and a password with its confirmation for the chosen type, asks the server
 * to create the plant, and on success opens NuovoImpiantoConfermaFragment with the returned code.
 * Constructor values are stored in Arguments and restored in OnCreate, so the optional IP and MAC
 * addresses pass through unchanged to the next page. doCreaImpianto checks the password rules, the
 * confirmation and a non-empty name, then shows a wait indicator and sends a "setNewPlantCode"
 * command from a background task. The comma-separated reply decides between moving on to the
 * confirmation page, showing the server's message and showing a generic error.
 */
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DominaCloud.Fragments
{
    public class NuovoImpiantoPasswordFragment : Fragment
    {
        public string id_impianto;
        public string nome_impianto;
        public string immagine_impianto;

        private TextView txtNome;
        private TextView txtPassword;
        private TextView txtConfirmPassword;

        private ImageView imgImpianto;

        private InputMethodManager imm;
        private string IPAddress;
        private string RNMacAddress;

        private dominacloud_ios.ServiceClasses.AveIOT aveiot = new dominacloud_ios.ServiceClasses.AveIOT();

        public NuovoImpiantoPasswordFragment()
        {
        }

        /// <summary>
        /// IPAddress and RNMacAddress default to null. In that case the confirmation page keeps its
        /// normal save button and does not offer IOT configuration.
        /// </summary>
        public NuovoImpiantoPasswordFragment(string _id_impianto, string _nome_impianto, string _immagine_impianto, string _IPAddress=null, string _RNMacAddress = null)
        {
            id_impianto = _id_impianto;
            nome_impianto = _nome_impianto;
            immagine_impianto = _immagine_impianto;
            RNMacAddress = _RNMacAddress;
            IPAddress = _IPAddress;

            Arguments = new Bundle();
            Arguments.PutString("id_impianto", id_impianto);
            Arguments.PutString("nome_impianto", nome_impianto);
            Arguments.PutString("immagine_impianto", immagine_impianto);
            Arguments.PutString("IPAddress", IPAddress);
            Arguments.PutString("RNMacAddress", RNMacAddress);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (Arguments != null)
            {
                id_impianto = Arguments.GetString("id_impianto");
                nome_impianto = Arguments.GetString("nome_impianto");
                immagine_impianto = Arguments.GetString("immagine_impianto");
                IPAddress = Arguments.GetString("IPAddress");
                RNMacAddress = Arguments.GetString("RNMacAddress");
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The layout is inflated without a parent view, so root layout attributes that depend
            // on a parent are not applied.
            View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.nuovo_impianto_password_page, null);
            txtNome = view.FindViewById<TextView>(Resource.Id.edittext_impianto_nuovo_nome);
            txtPassword = view.FindViewById<TextView>(Resource.Id.edittext_impianto_nuovo_password);
            txtConfirmPassword = view.FindViewById<TextView>(Resource.Id.edittext_impianto_nuovo_conferma_password);

            imgImpianto = view.FindViewById<ImageView>(Resource.Id.impianti_view_immagine);
            // The image is looked up by reflection, as on the confirmation page, for example
            // "impianto_tipo_2" reads Resource.Drawable.impianto_tipo_2.
            var field_id = typeof(Resource.Drawable).GetField(immagine_impianto);
            int immagine_resource = (int)field_id.GetValue(null);
            imgImpianto.SetImageResource(immagine_resource);

            Button btnSave = view.FindViewById<Button>(Resource.Id.button_impianto_nuovo);

            btnSave.Click += (sender, e) => {
                doCreaImpianto();
            };

            return view;
        }

        public async void doCreaImpianto()
        {
            GlobalValues.mainVC.DismissKeyboard();

            string password = txtPassword.Text.Trim();
            string confirm_password = txtConfirmPassword.Text.Trim();
            string username = GlobalValues.username;
            // The typed name replaces the one given to the constructor, so the request and the
            // confirmation page use what the user entered.
            nome_impianto = txtNome.Text.Trim();

            if (isValidPassword(password) == false)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_plant_error_password, ToastLength.Long).Show();
                return;
            }

            if (!password.Equals(confirm_password))
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_plant_error_password_confirm, ToastLength.Long).Show();
                return;
            }

            if (nome_impianto.Length <= 0)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_plant_error_nome_impianto, ToastLength.Long).Show();
                return;
            }

            // The wait indicator appears only after every check has passed, and finally hides it
            // on every outcome.
            GlobalValues.ShowWait(GetString(Resource.String.wait_creation_plant));

            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("command", "setNewPlantCode");
            // The "email" parameter carries GlobalValues.username.
            result.Add("email", username);
            result.Add("plantType", id_impianto);
            result.Add("plantName", nome_impianto);
            result.Add("plantPassword", password);

            try
            {
                // Task.Run moves the server call off the UI thread, and the await resumes here to
                // handle the reply.
                String data = await Task.Run(() => GlobalValues.sendGetMessageToServer(result, null, GlobalValues.remoteImpiantiAddUrl));
                if ((data != null))
                {
                    String[] strarray_all = data.Split(",");

                    // Success requires exactly two fields, "OK,<code>", so "OK,12345" yields code
                    // "12345". "OK" alone, or with extra commas, shows the generic error, and a
                    // null reply shows no message.
                    if (strarray_all[0].Equals("OK") && strarray_all.Length == 2)
                    {
                        // The password is passed on so that the confirmation page can send it to
                        // an IOT device together with the code.
                        PaginaConfermaImpianto(strarray_all[1], password);
                    }
                    else if (strarray_all[0].Equals("KO") && strarray_all.Length > 1)
                    {
                        Toast.MakeText(GlobalValues.mainVC, strarray_all[1], ToastLength.Long).Show();
                    }
                    else
                    {
                        Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_plant_error_unknown, ToastLength.Long).Show();
                    }
                }
            }
            catch (Exception)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_plant_error_unknown, ToastLength.Long).Show();
            }
            finally
            {
                GlobalValues.HideWait();
            }
        }

        public void PaginaConfermaImpianto(string codice, string password)
        {
            FragmentTransaction fragTrans = FragmentManager.BeginTransaction();
            // The constructor's parameter order is image, name, type, code, password, IP, MAC, so
            // the id is passed in the type position.
            NuovoImpiantoConfermaFragment secondFragment = new NuovoImpiantoConfermaFragment(immagine_impianto, nome_impianto, id_impianto, codice, password, IPAddress, RNMacAddress);

            fragTrans.Replace(Resource.Id.content_frame, secondFragment);
            fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
            fragTrans.AddToBackStack(null);

            fragTrans.Commit();
        }

        public bool isValidPassword(string password)
        {
            // Same rules as the account page: at least 6 characters, and no "&" or "|".
            if (password.Length < 6 || password.IndexOf("&") >= 0 || password.IndexOf("|") >= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of rawData with SHA-256 and writes each of the 32 bytes as two
        /// lowercase hex digits, giving 64 characters. ToLower leaves that text unchanged.
        /// </summary>
        static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString().ToLower();
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            GlobalValues.mainVC.ShowBack(true);
            // Like the list page, this reapplies the back control and the main screen state each
            // time the page becomes visible.
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

    }
}
