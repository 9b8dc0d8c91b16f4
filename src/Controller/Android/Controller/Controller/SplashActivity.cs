/*
 * Launcher splash screen that prepares global state and hands over to TabbedActivity after about
 * one second. OnCreate checks Google Play Services to set push support, loads saved options and
 * picks the UI language. It restores the login from stored auth info, and when logged in starts
 * notification fetching, token sending and geofence monitoring. Status messages go to the stored
 * geofencing log through writeLog, which keeps the newest line first. NoHistory drops the screen
 * from the back stack once it is left.
 */
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Gms.Common;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Java.Util.Jar.Attributes;
using Android.Locations;

namespace DominaCloud
{
    /// <summary>
    /// NoHistory means this screen is never returned to, and the layout is fixed to portrait.
    /// </summary>
    [Activity(Label = "HomeCloud", MainLauncher = true, Theme = "@style/DominaCloudTheme.NoActionBar",NoHistory =true,ScreenOrientation =ScreenOrientation.Portrait, Exported =true)]
    public class SplashActivity : Activity
    {
        /// <summary>
        /// One-slot semaphore so concurrent writeLog calls read, change and save the stored log one
        /// at a time.
        /// </summary>
        SemaphoreSlim logSem = new SemaphoreSlim(1, 1);
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);            
            SetContentView(Resource.Layout.activity_splash);
            // Called for its side effects: it sets GlobalValues.canReceivePush and writes a log
            // line; the returned bool is unused.
            IsPlayServicesAvailable();
            GlobalValues.loadOptions();
            string lng = Java.Util.Locale.Default.Language;
            // A stored language wins; otherwise the device language is used if supported, else the
            // default. Example: nothing stored and device "de" unsupported gives the default code,
            // and since that differs from "de", changeLanguage applies it.
            if (string.IsNullOrEmpty(GlobalValues.selectedLanguage))
            {
                if (LanguageHelper.supportedLanguages.Any(x => x.Key == lng))
                {
                    GlobalValues.selectedLanguage = lng;
                }
                else
                {
                    GlobalValues.selectedLanguage = LanguageHelper.defaultLanguageCode;
                }
            }
            if (GlobalValues.selectedLanguage != lng) { LanguageHelper.changeLanguage(GlobalValues.selectedLanguage, this); }
            authInfo auth = AddressBookManager.GetAuthInfo();
            // Stored auth with a user name counts as logged in; otherwise the global login fields
            // are cleared.
            if (auth != null && auth.username != null)
            {
                GlobalValues.username = auth.username;
                GlobalValues.unpwdHash = auth.hash;
                GlobalValues.loggedIn = true;
                // Fire-and-forget: OnCreate goes on at once, and a failure in the task is not seen
                // here.
                Task.Run(() => GlobalValues.getNotifications()).ConfigureAwait(false);
            }
            else
            {
                GlobalValues.username = null;
                GlobalValues.unpwdHash = null;
                GlobalValues.loggedIn = false;
            }
            if (GlobalValues.loggedIn)
            {
                if (GlobalValues.enableNotifications)
                {
                    Task.Run(() => GlobalValues.sendToken()).ConfigureAwait(false);
                }
                List<deviceInfo> devices = AddressBookManager.GetAddressBook();
                // Geofences start only when the stored address book is non-null and holds at least
                // one device and geolocation is enabled; devices whose latitude and longitude are
                // both 0 are left out.
                if(devices?.Count > 0)
                {
                    //geofecing
                    if (GlobalValues.enableGeoLoc)
                    {
                        GeolocationHelper.startMonitoringAllRegions(devices.Where(x => x.Latitude!=0 || x.Longitude!=0).ToList());
                    }
                }
            }
            // The hand-off runs on a separate task so OnCreate returns and the splash layout can
            // show.
            Task startupWork = new Task(() => { SimulateStartup(); });
            startupWork.Start();
        }
        /// <summary>
        /// Waits one second, then opens TabbedActivity; since NoHistory is set, this screen drops
        /// away behind it.
        /// </summary>
        async void SimulateStartup()
        {
            await Task.Delay(1000); 
            this.StartActivity(new Intent(Application.Context, typeof(TabbedActivity)));
        }
        //prevent from leaving
        public override void OnBackPressed()
        {
            //Explanation: If you press back on the Splash Screen, you would bypass it to return back to a place where you initially launched the application from (e.g. Home screen or App Drawer if there are no other apps in the history).
        }
        /// <summary>
        /// Both failure branches clear push support and differ only in the message logged.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    GlobalValues.canReceivePush = false;
                    writeLog("Error enabling FCM push: " + GoogleApiAvailability.Instance.GetErrorString(resultCode));
                }
                else
                {
                    GlobalValues.canReceivePush = false;
                    writeLog("This device does not support Push notifications.");
                }
                return false;
            }
            GlobalValues.canReceivePush = true;
            writeLog("Google Play Services is available.");
            return true;
        }
        public void writeLog(string logMsg)
        {
            // The timestamp is taken before waiting on the semaphore, so it records when the
            // message arrived.
            DateTime ts = DateTime.Now;
            logSem.Wait();
            try
            {
                List<string> log = AddressBookManager.GetGeoFencingLog();
                // Newest lines go first; with exactly 100 entries the oldest, at index 99, is
                // removed before the insert, so the count stays at 100.
                if (log.Count == 100)
                {
                    log.RemoveAt(99);
                }
                log.Insert(0, ts.ToString("dd/MM/yyyy HH:mm:ss") + "-" + logMsg);
                AddressBookManager.SaveGeoFencingLog(log);
            }
            catch
            {
                System.Console.WriteLine("Error inserting log line");
            }
            finally
            {
                // Released in finally so a failed write cannot leave later writeLog calls blocked.
                logSem.Release();
            }
        }
    }
}
