/*
 * Static helpers for a device setup wizard. They connect locally to an IP address, show a
 * confirmation dialog as an awaitable task, save an IP address in the default shared preferences,
 * toggle password visibility and show error toasts. Dialogs and toasts use GlobalValues.mainVC as
 * their context, while the text comes from the resources of the passed context.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using DominaCloud.Fragments;
using Java.Lang;

namespace DominaCloud.ServiceClasses
{
    public class WizardIOTSupport
    {
        public WizardIOTSupport()
        {
        }

        ///********************************************************
        /// Tenta una connessione locale all'IpAddress specificato
        ///********************************************************
        public static void Connect(string ip_address, Context nav)
        {
            // A fresh cookie container is passed on each call, so no cookies are shared with
            // earlier connections.
            ConnectionSupport.doConnectLocale(ip_address, new CookieContainer(), nav);
        }

        /// <summary>
        /// Display Dialog Conferma Impianto
        /// </summary>
        public static Task<string> DisplayDialogConfirmImpianto(UDPReponse impianto, FragmentActivity Activity, Context nav)
        {
            // Turns the dialog's button callbacks into a Task. It resolves to the device IP on the
            // positive button and to an empty string on the negative one, so callers detect a
            // cancel by checking for "".
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            AlertDialog.Builder alert = new AlertDialog.Builder(GlobalValues.mainVC);
            alert.SetTitle(nav.Resources.GetString(Resource.String.app_name));
            // The message is a resource string, the device name, a second resource string and the
            // IP, separated by spaces, then a blank line and a final resource string.
            string Message = nav.Resources.GetString(Resource.String.ilDispositivo) + " " + impianto.nome + " ";
            Message += nav.Resources.GetString(Resource.String.haIpAddress) + " " + impianto.ip_address + "\n\n";
            Message += nav.Resources.GetString(Resource.String.vuoiConfigurare);
            alert.SetMessage(Message);

            alert.SetPositiveButton(nav.Resources.GetString(Resource.String.si),
            (senderAlert, args) =>
            {
                // This work is only posted to the UI thread, and the result is set right after
                // posting, so an awaiting caller may resume before the connection starts.
                Activity.RunOnUiThread(() => { Connect(impianto.ip_address, nav); GlobalValues.mainVC.ClearBackStack(); });
                tcs.SetResult(impianto.ip_address);
            });

            alert.SetNegativeButton(nav.Resources.GetString(Resource.String.cancellaImpianto),
            (senderAlert, args) => { tcs.SetResult(""); });

            Dialog myDialog = alert.Create();
            myDialog.Show();

            return tcs.Task;
        }

        public static void setIPAddressByType(string ipaddress, Context nav)
        {
            ISharedPreferences shared = PreferenceManager.GetDefaultSharedPreferences(nav);
            ISharedPreferencesEditor editor = shared.Edit();
            // Overwrites any earlier value under this key, and Commit writes it synchronously.
            editor.PutString("directConnectionLocaleIp", ipaddress);
            editor.Commit();
        }

        public static void EyePasswordClicked(Button btn, EditText txt)
        {
            // Tag must already hold a boxed int, because unboxing null fails. A value of 0 reveals
            // the text and sets the tag to 1, and any other value masks the text and sets it to 0.
            if ((int)btn.Tag == 0)
            {
                btn.Tag = 1;
                btn.SetBackgroundResource(Resource.Mipmap.EyeOpen);
                txt.TransformationMethod = new HideReturnsTransformationMethod();
            }
            else
            {
                btn.Tag = 0;
                btn.SetBackgroundResource(Resource.Mipmap.EyeClose);
                txt.TransformationMethod = new PasswordTransformationMethod();
            }
        }

        public static void ErroreWiFi(FragmentActivity Activity)
        {
            Activity.RunOnUiThread(() => { Toast.MakeText(GlobalValues.mainVC, Resource.String.nessunoScanWifi, ToastLength.Long).Show(); });
        }

        public static void ErroreRN(FragmentActivity Activity)
        {
            // Hides the wait indicator before the toast. Like the other error helpers, it posts to
            // the UI thread, so it can be called from background threads.
            Activity.RunOnUiThread(() => { GlobalValues.HideWait(); Toast.MakeText(GlobalValues.mainVC, Resource.String.errorRN480, ToastLength.Long).Show(); });
        }

        public static void ErroreWifiNonTrovate(FragmentActivity Activity)
        {
            Activity.RunOnUiThread(() => { Toast.MakeText(GlobalValues.mainVC, Resource.String.noWifiFound, ToastLength.Long).Show(); });
        }

        public static void ErrorePermessi(FragmentActivity Activity)
        {
            Activity.RunOnUiThread(() => { Toast.MakeText(GlobalValues.mainVC, Resource.String.errorePermessiLocatione, ToastLength.Long).Show(); });
        }
    }
}
