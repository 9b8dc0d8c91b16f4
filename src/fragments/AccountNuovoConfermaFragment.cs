/*
 * Collects a username, an email, a password and its confirmation, checks them on the device, and
 * sends a create-account request as a GET query to a remote URL. Pressing the create button runs
 * doCreaUtente, which validates the fields in a fixed order and stops at the first failure with a
 * toast. The email and password are joined with "|", shifted by EncodeFromString, and escaped into
 * the query. A reply of exactly "OK" opens a confirmation dialog whose button clears the back
 * stack, "KO,message" shows the server's text, and any other reply or an exception shows a generic
 * error.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DominaCloud.Fragments
{
    public class AccountNuovoConfermaFragment : Fragment
    {
        /// <summary>
        /// These are set in OnCreateView and read only when the button is pressed, so doCreaUtente
        /// depends on the view having been created.
        /// </summary>
        private TextView txtUsername;
        private TextView txtEmail;
        private TextView txtPassword;
        private TextView txtConfirmPassword;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Runs each time the page becomes visible, including after coming back from another
            // page, so the back control is shown again.
            GlobalValues.mainVC.ShowBack(true);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.account_nuovo_conferma_page, container, false);

            txtUsername = view.FindViewById<TextView>(Resource.Id.edittext_utente_conferma_nome);
            txtEmail = view.FindViewById<TextView>(Resource.Id.edittext_utente_conferma_email);
            txtPassword = view.FindViewById<TextView>(Resource.Id.edittext_utente_conferma_password);
            txtConfirmPassword = view.FindViewById<TextView>(Resource.Id.edittext_utente_conferma_conferma_password);

            Button btnCrea = view.FindViewById<Button>(Resource.Id.button_utente_conferma_salva);

            // doCreaUtente is async void, so the click handler returns at once while the request
            // is still in progress.
            btnCrea.Click += (sender, e) => {
                doCreaUtente();
            };

            return view;
        }

        public async void doCreaUtente()
        {
            GlobalValues.mainVC.DismissKeyboard();

            // Every field is trimmed, so a password made only of spaces becomes empty and fails
            // the length check.
            string password = txtPassword.Text.Trim();
            string confirm_password = txtConfirmPassword.Text.Trim();
            string email = txtEmail.Text.Trim();
            string username = txtUsername.Text.Trim();

            // The checks run in this order and stop at the first failure: password rules,
            // confirmation match, email pattern, then a non-empty username.
            if (isValidPassword(password) == false)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_error_password, ToastLength.Long).Show();
                return;
            }

            if(!password.Equals(confirm_password))
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_error_password_confirm, ToastLength.Long).Show();
                return;
            }

            if (isValidEmail(email) == false)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_error_email, ToastLength.Long).Show();
                return;
            }

            if (username.Length <= 0)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_no_username, ToastLength.Long).Show();
                return;
            }

            // The overlay appears only after every check has passed, and the finally block hides
            // it whatever the request returns.
            GlobalValues.mainVC.showLoadingOverlay(true);

            // CREA UTENTE
            String url = GlobalValues.remoteUtentiuUrl + "?";
            url += "IDUtente=-1&";
            url += "Nome=" + Uri.EscapeDataString(username) + "&";
            // Because the password rules and the email pattern both exclude "|", the separator
            // appears exactly once in the joined text. Each character is then shifted up by one,
            // for example "ab|c" becomes "bc}d".
            url += "data=" + Uri.EscapeDataString(EncodeFromString(email + "|" + password))+"&";

            WebClient wc = new WebClient();
            try
            {
                String data = await wc.DownloadStringTaskAsync(url);
                if ((data != null))
                {
                    // The reply is split on commas. Only "OK" with nothing after it counts as
                    // success, so "OK,x" falls through to the generic error.
                    String[] strarray_all = data.Split(",");

                    if (strarray_all[0] == "OK" && strarray_all.Length == 1)
                    {
                        string mail_confirmation = GlobalValues.mainVC.Resources.GetString(Resource.String.account_create_confirm_message);

                        DisplayCustomDialog("Operazione Completata", mail_confirmation, "OK", "");
                    }
                    else if (strarray_all[0] == "KO" && strarray_all.Length > 1)
                    {
                        // Only the second comma-separated field is shown, so a server message that
                        // contains commas is cut at its first comma.
                        Toast.MakeText(GlobalValues.mainVC, strarray_all[1], ToastLength.Long).Show();
                    }
                    else
                    {
                        Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_error, ToastLength.Long).Show();
                    }
                }
            }
            catch (Exception)
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.loading_create_user_error, ToastLength.Long).Show();
            }
            finally
            {
                // Both steps are in finally, so the client is disposed and the overlay is hidden
                // after a success, a server error or an exception.
                wc.Dispose();
                GlobalValues.mainVC.showLoadingOverlay(false);
            }
        }

        /// <summary>
        /// Shows an alert with a title, a message and one positive button. Pressing the button
        /// clears the main activity's back stack and then pops this fragment manager's stack,
        /// leaving the account-creation pages.
        /// </summary>
        Task<string> DisplayCustomDialog(string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel)
        {
            TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(GlobalValues.mainVC);
            builder.SetTitle(dialogTitle);
            builder.SetMessage(dialogMessage);
            builder.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) => {
                FragmentTransaction fragTrans = FragmentManager.BeginTransaction();
                GlobalValues.mainVC.ClearBackStack();
                FragmentManager.PopBackStack();
            });

            Android.App.Dialog dialog = builder.Create();
            dialog.Show();
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Adds one to each UTF-16 code unit and builds a new string from the results, for example
        /// "a|1" becomes "b}2". An empty input returns an empty string.
        /// </summary>
        public static string EncodeFromString(string plainText)
        {
            char[] plainTextArray = plainText.ToCharArray();
            string encodedText = "";
            for (int idx = 0; idx < plainTextArray.Length; idx++)
            {
                char ch = plainTextArray[idx];
                int plus = ch;
                plus++;
                char cod_ch = (char)plus;
                encodedText += cod_ch.ToString();
            }

            return encodedText;
        }

        public bool isValidPassword(string password)
        {
            // A valid password has at least 6 characters and contains no "&" or "|". "|" is the
            // separator doCreaUtente uses between email and password. For example, "abc12" fails
            // because it has only 5 characters.
            if (password.Length < 6 || password.IndexOf("&") >= 0 || password.IndexOf("|") >= 0)
            {
                return false;
            }

            return true;
        }

        public bool isValidEmail(string email)
        {
            if (Regex.Match(email, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$").Success)
            {
                return true;
            }

            return false;
        }
    }
}
