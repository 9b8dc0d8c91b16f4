/*
 * Builds the settings screen and binds each control to a GlobalValues option. OnCreateView loads
 * the current options into the switches and labels and then wires their handlers. Switch changes
 * write their option and call saveOptions at once. The language rows open KeyValueSelectActivity
 * with type 0, and the group row swaps in SettingsIOTOptionsFragment on the back stack. The FAQ,
 * contacts and privacy rows open pages on the connection host with ACTION_VIEW. OnResume sets the
 * main activity's toolbar each time the fragment comes back into view.
 */
using System;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;

namespace DominaCloud
{
    public class SettingsFragment : AndroidX.Fragment.App.Fragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, including a return from the back stack, so the toolbar is
            // reset after SettingsIOTOptionsFragment is popped.
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_settings, container, false);

            var rotation = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.setRotation);
            var geoloc = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.setGeoloc);
            var notif = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.setNotification);
            var newConnection = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.setConnection);

            var version = view.FindViewById<TextView>(Resource.Id.settings_version);
            var selectLingua = view.FindViewById<TextView>(Resource.Id.selectLanguage);
            var language = view.FindViewById<TextView>(Resource.Id.language);
            var permission = view.FindViewById<TextView>(Resource.Id.permission);
            var faq = view.FindViewById<TextView>(Resource.Id.faq);
            var contacts = view.FindViewById<TextView>(Resource.Id.contacts);
            var privacy = view.FindViewById<TextView>(Resource.Id.privacy);

            var log = view.FindViewById<RelativeLayout>(Resource.Id.logRow);
            var versionRow = view.FindViewById<RelativeLayout>(Resource.Id.versionRow);
            var row = view.FindViewById<RelativeLayout>(Resource.Id.groupRow);
            var selectLang = view.FindViewById<RelativeLayout>(Resource.Id.selectLangRow);

            // The log and version rows appear only in debug mode.
            versionRow.Visibility = log.Visibility = GlobalValues.debugMode ? ViewStates.Visible : ViewStates.Gone;

            version.Text = GlobalValues.version + " - " + EmbeddedView.getEmbedVersion();
            // First throws if selectedLanguage is not a key of supportedLanguages, so it must hold
            // one of the listed codes.
            language.Text = LanguageHelper.supportedLanguages.First(x => x.Key == GlobalValues.selectedLanguage).Value;
            permission.Text = "OK";
            // Shows KO when any of the four location and storage permissions is missing; only when
            // all four are granted does the label stay OK.
            if (
                ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessCoarseLocation) != Permission.Granted ||
                ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.AccessFineLocation) != Permission.Granted ||
                ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.WriteExternalStorage) != Permission.Granted ||
                ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadExternalStorage) != Permission.Granted
                )
            {
                permission.Text = "KO";
            }

            // Initial values are set before the CheckedChange handlers are attached below, so
            // filling in the switches does not trigger a save or a token call.
            rotation.Checked = GlobalValues.reloadOnRotate;
            // Geolocation is always shown off and disabled, so a user tap can't fire its handler
            // below.
            geoloc.Checked = false;
            geoloc.Enabled = false;
            notif.Checked = GlobalValues.enableNotifications;
            newConnection.Checked = GlobalValues.useNewServer;

            // Three views open the same language picker: this label, the language value label and
            // the language row.
            selectLingua.Click += delegate
            {
                var intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };

            language.Click += delegate
            {
                var intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };

            rotation.CheckedChange += (sender, e) =>
            {
                GlobalValues.reloadOnRotate = rotation.Checked;
                GlobalValues.saveOptions();
            };

            log.Click += (s, a) =>
            {
                var intent = new Intent(Activity, typeof(LogViewerActivity));
                Activity.StartActivity(intent);
            };

            // Replaces the main container with the IoT options screen using a fade and adds it to
            // the back stack, so Back returns here.
            row.Click += (s, a) =>
            {
                var tx = FragmentManager.BeginTransaction();
                SettingsIOTOptionsFragment fr = new SettingsIOTOptionsFragment();
                tx.Replace(Resource.Id.main_fragment_container, fr);
                tx.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade);
                tx.AddToBackStack(null);
                tx.Commit();
            };

            selectLang.Click += delegate
            {
                var intent = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent.PutExtra("type", 0);
                Activity.StartActivity(intent);
            };

            newConnection.CheckedChange += (sender, e) =>
            {
                GlobalValues.useNewServer = newConnection.Checked;
                GlobalValues.saveOptions();
            };

            // Besides saving, switching notifications off removes the push token and switching
            // them on sends it.
            notif.CheckedChange += (sender, e) =>
            {
                GlobalValues.enableNotifications = notif.Checked;
                GlobalValues.saveOptions();

                if (!notif.Checked)
                    GlobalValues.removeToken();
                else
                    GlobalValues.sendToken();
            };

            // Only address-book entries with both coordinates nonzero are monitored. An entry at
            // latitude 0 or longitude 0 is skipped.
            geoloc.CheckedChange += (sender, e) =>
            {
                GlobalValues.enableGeoLoc = geoloc.Checked;
                GlobalValues.saveOptions();

                if (!geoloc.Checked)
                {
                    GeolocationHelper.stopMonitoringallRegions();
                }
                else
                {
                    var addressBook = AddressBookManager.GetAddressBook();
                    GeolocationHelper.startMonitoringAllRegions(addressBook.Where(x => x.Latitude != 0 && x.Longitude != 0).ToList());
                }
            };

            // Each link is built as https on GlobalValues.connectionHost and passed to whichever
            // app handles ACTION_VIEW.
            faq.Click += delegate
            {
                var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/faq.php");
                var intent = new Intent(Intent.ActionView, uri);
                Activity.StartActivity(intent);
            };

            contacts.Click += delegate
            {
                var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/contacts.php");
                var intent = new Intent(Intent.ActionView, uri);
                Activity.StartActivity(intent);
            };

            privacy.Click += delegate
            {
                var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/privacy-policy.php");
                var intent = new Intent(Intent.ActionView, uri);
                Activity.StartActivity(intent);
            };

            return view;
        }
    }
}
