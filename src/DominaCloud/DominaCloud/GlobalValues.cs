/*
 * Holds the app's global settings and session state as static fields, and the helpers that use
 * them to talk to the cloud server. loadOptions and saveOptions keep most options in a
 * line-per-value settings file whose line order must match between the two. connectionHost is
 * chosen from useNewServer and debugMode, and every endpoint URL is rebuilt from it on each read.
 * Server requests sign themselves through getAuthToken with the stored credential hash. The
 * wait-overlay helpers, notification refresh and login setter act only when mainVC has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net;
using Android.Widget;
using Xamarin.Essentials;
using Polly;
using System.Timers;
using Android.App;
using AndroidX.AppCompat.App;
using Android.Content;
using AppCompatAlertDialog = AndroidX.AppCompat.App.AlertDialog;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Android.Webkit;
using Android.Content.PM;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Net.Wifi;
using System.Net.NetworkInformation;
using Android.Locations;
using Android.Util;
using Android.Gms.Extensions;

namespace DominaCloud
{
    public static class GlobalValues
    {
        /*opzioni*/
        public static bool showTutorial = true;
        public static bool useNewServer = true;
        public static bool reloadOnRotate = false;
        public static bool enableGeoLoc = false;
        public static bool enableNotifications = true;
        public static bool debugMode = false;
        public static bool expertMode = true;
        public static bool discardWebview = false;
        public static string selectedLanguage = "";
        public static bool canReceivePush = false;
        
        /// <summary>
        /// Read from and written to the settings file as an integer line after the webview flag.
        /// </summary>
        public static int setWebviewVersion = 0;

        /*IOT*/
        public static int groupMode = 0;
        /// <summary>
        /// Cached push token; sendToken fills it on first use and removeToken sends whatever value
        /// it holds.
        /// </summary>
        public static string curToken = null;

        /// <summary>
        /// Created lazily on first read and then reused for the process lifetime.
        /// </summary>
        public static ReachabilityHelper rh
        {
            get
            {
                if (_rh == null)
                {
                    _rh = new ReachabilityHelper();
                }

                return _rh;
            }
        }
        private static ReachabilityHelper _rh = null;


        /// <summary>
        /// Computed on every read, so a change to useNewServer or debugMode redirects later calls
        /// at once.
        /// </summary>
        public static string remoteServerUrl
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/API/getinfo.php";}
        }

        public static string remoteImpiantiAddUrl
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/API/getinfoAPP.php"; }
        }

        public static string remoteUtentiuUrl
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/setUtentiAPP.php"; }
        }
        public static string remoteImpiantiIOTSave
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/API/setMeshInfo.php"; }
        }

        public static string remoteImpiantiIOTRead
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/API/getMeshInfo.php"; }
        }
        public static string remoteChangePlantNameSave
        {
            get { return "https://" + GlobalValues.connectionHost + "/sinottico2.0/API/changeplantname.php"; }
        }

        /* Notifications list */
        public static List<remoteNotification> RemNotifications = null;

        /// <summary>
        /// Credential hash that getAuthToken mixes into each request; logout clears it.
        /// </summary>
        public static string unpwdHash = null;
        public static string username = null;

        /// <summary>
        /// Appended as the last part of every auth token, so the server must combine the same
        /// value.
        /// </summary>
        public static string cryptoSalt = "CRYPTO_SALT_PLACEHOLDER";

        // Project Version
        internal static string version = Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionName;

        /// <summary>
        /// Settings file in the app's personal folder.
        /// </summary>
        private static string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "settings");

        public static List<deviceInfo> ramDevices = new List<deviceInfo>();

        public static bool _loggedIn = false;

        /// <summary>
        /// Setting this also refreshes the login badge on the main activity when one exists.
        /// </summary>
        public static bool loggedIn {
            get {
                return _loggedIn;
            }
            set {
                _loggedIn = value;
                if (mainVC != null)
                    mainVC.setLoggedinBadge();
            }
        }

        /// <summary>
        /// All three hosts read the same environment variable, so when it is set they are equal and
        /// only the defaults differ.
        /// </summary>
        private static string oldConnectionHost = Environment.GetEnvironmentVariable("DOMINACLOUD_CLOUD_HOST") ?? "rds2.example";
        private static string newConnectionHost = Environment.GetEnvironmentVariable("DOMINACLOUD_CLOUD_HOST") ?? "rds3.example";
        private static string debugConnectionHost = Environment.GetEnvironmentVariable("DOMINACLOUD_CLOUD_HOST") ?? "cloudtest.example";

        /// <summary>
        /// useNewServer false gives the old host whatever debugMode is; true with debugMode gives
        /// the debug host; otherwise the new host.
        /// </summary>
        public static string connectionHost {
            get {
                if (!useNewServer) {
                    return oldConnectionHost;
                } else {
                    if (debugMode) {
                        return debugConnectionHost;
                    }
                    else {
                        return newConnectionHost;
                    }
                }
            }
        }

        public static string directConnectionDomoticaIp = "192.168.1.10";
        public static string directConnectionAntifurtoIp = "192.168.100.1";
        public static string directConnectionLocaleIp = "192.168.1.100";

        internal static TabbedActivity mainVC;
        internal static float displayWidth;

        internal static AddressBookFragment addressBookFragment;
        internal static NotificationsFragment notificationsFragment;
        internal static WiFiFragment wififragment;
        internal static AccountFragment accountfragment;
        internal static SettingsFragment settingsFragment;

        internal static bool showSplash = true;

        /// <summary>
        /// Keys are the enum values as text, such as "0"; values are the numeric string-resource
        /// IDs turned to text, not translated labels.
        /// </summary>
        public static Dictionary<string, string> supportedGroupModeIOT = new Dictionary<string, string>() {
            {((int)IOTGroupMode.JOLLY).ToString(), Resource.String.group_mode_jolly.ToString()},
            {((int)IOTGroupMode.COMPETE).ToString(), Resource.String.group_mode_compete.ToString()}
       };

        /// <summary>
        /// Nothing happens when no file exists, so the field defaults stay. Lines are read in the
        /// order saveOptions writes them; a missing trailing line leaves that option unchanged, so
        /// older shorter files still load.
        /// </summary>
        public static void loadOptions()
        {
            if (File.Exists(filename))
            {
                try
                {
                    // OpenOrCreate here only opens, since existence was checked just above.
                    using (StreamReader file = new StreamReader(new System.IO.FileStream(filename, FileMode.OpenOrCreate)))
                    {
                        string data;
                        data = file.ReadLine();
                        // The first line is required: an empty file gives null, Parse throws, and
                        // the catch deletes the file.
                        reloadOnRotate = Boolean.Parse(data);

                        /* skip enable geoloc*/
                        data = file.ReadLine();
                        if (data != null)
                        {
                            enableGeoLoc = false;
                        }

                        /*enable notifiche*/
                        data = file.ReadLine();
                        if (data != null)
                        {
                            enableNotifications = Boolean.Parse(data);
                        }

                        /* skip debug mode*/
                        data = file.ReadLine();
                        if (data != null)
                        {
                            debugMode = false;
                        }

                        /* load language*/
                        data = file.ReadLine();
                        if (data != null)
                        {
                            selectedLanguage = data;
                        }

                        /* show Tutorial*/
                        data = file.ReadLine();
                        if (data != null)
                        {
                            showTutorial = Boolean.Parse(data);
                        }

                        /* loadServer */
                        data = file.ReadLine();
                        if (data != null)
                        {
                            useNewServer = Boolean.Parse(data);
                        }

                        /* loadexpert */
                        data = file.ReadLine();
                        if (data != null)
                        {
                            expertMode = Boolean.Parse(data);
                        }

                        /* disable webview */
                        data = file.ReadLine();
                        if (data != null)
                        {
                            discardWebview = Boolean.Parse(data);
                        }
                        /* set webview version */
                        data = file.ReadLine();
                        if (data != null)
                        {
                            // Any non-numeric text throws and sends control to the catch below.
                            setWebviewVersion = Int32.Parse(data);
                        }
                        /* setModeIOT */
                        data = file.ReadLine();
                        if (data != null)
                        {
                           groupMode = Int32.Parse(data);
                        }
                    }
                }
                catch {

                    // Options parsed before the failing line keep their new values; the file is
                    // removed so the next save starts fresh.
                    System.Console.WriteLine("Error Parsing options");

                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }

        }

        /// <summary>
        /// Order matters: removeToken reads curToken and username, so it runs before username is
        /// cleared, and a failure there does not stop the logout.
        /// </summary>
        public static void logout() {
            try
            {
                removeToken();
            }
            catch {
                System.Console.WriteLine("Unable to remove token for push notifications.");
            }
            
            authInfo ai = new authInfo { hash = null, username = null };
            AddressBookManager.SaveAuthinfo(ai);
            loggedIn = false;

            username = null;
            unpwdHash = null;

            // rimuovo le locazioni

            List<deviceInfo> devs = AddressBookManager.GetAddressBook().Where(x => x.originallyLocal).ToList();
            if (devs?.Count > 0) {
                foreach (deviceInfo d in devs) {
                    d.canRemoteConnect = false;
                }
            }
            AddressBookManager.SaveAddressBook(devs);

            GeolocationHelper.stopMonitoringallRegions();
        }

        public static void getNotifications() {
            // Replaces the whole list, then updates the badge count if the main activity exists.
            RemNotifications = ConnectionSupport.getNotificationsList();
            if (mainVC != null)
                mainVC.setNotificationsBadge();
        }

        /// <summary>
        /// The old file is deleted first so a shorter new content cannot leave stale lines at the
        /// end.
        /// </summary>
        public static void saveOptions()
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (StreamWriter file = new StreamWriter(new System.IO.FileStream(filename, FileMode.OpenOrCreate)))
            {
                // Booleans are written as "True" or "False", which Boolean.Parse reads back
                // regardless of case.
                file.WriteLine(reloadOnRotate.ToString());
                file.WriteLine(enableGeoLoc.ToString());
                file.WriteLine(enableNotifications.ToString());
                file.WriteLine(debugMode.ToString());
                file.WriteLine(selectedLanguage);
                file.WriteLine(showTutorial.ToString());
                file.WriteLine(useNewServer.ToString());
                file.WriteLine(expertMode.ToString());
                file.WriteLine(discardWebview.ToString());
                file.WriteLine(setWebviewVersion.ToString());
                file.WriteLine(groupMode.ToString());

                file.Close();
            }
        }

        /// <summary>
        /// Adds "hash" to the caller's dictionary, so Dictionary.Add throws if that key is already
        /// there. The same timestamp is used for the token and passed to the request; the call
        /// blocks on .Result until the reply body is read.
        /// </summary>
        public static string sendPostMessageToServer(Dictionary<string, string> data)
        {
            WebInterface w = new WebInterface();
            DateTime d = DateTime.Now;

            data.Add("hash", getAuthToken(d));

            string res = w.MakePostRequest(remoteServerUrl, data, d).Result.Content.ReadAsStringAsync().Result;

            return res;
        }

        /// <summary>
        /// Builds a GET URL from data, signs it and returns the reply text, or "" on any failure,
        /// so callers cannot tell an empty reply from an error. api, when given, replaces the
        /// default endpoint; tmpHash replaces the stored credential hash in the signature.
        /// </summary>
        public static string sendGetMessageToServer(Dictionary<string, string> data, string tmpHash = null, string api = null) {

            using WebClient wc = new WebClientEx(new CookieContainer());

            string address = remoteServerUrl;

            if (api != null)
            {
                address = api;
            }

            address = address + "?";

            foreach (var entry in data)
            {
                // Values are escaped and null values become empty, keys are added as given. Every
                // pair ends with "&", so the hash follows directly.
                address = address + entry.Key + "=" + Uri.EscapeDataString(entry.Value ?? "") + "&";
            }

            // One timestamp feeds both the hash and the ts parameter so the server can rebuild the
            // same token; for example data {command=setToken, tokenType=0} becomes
            // ...?command=setToken&tokenType=0&hash=H&ts=T.
            var dateTime = DateTime.Now;

            if (tmpHash == null)
            {
                address = address + "hash=" + GlobalValues.getAuthToken(dateTime);
            }
            else {
                address = address + "hash=" + GlobalValues.getAuthToken(dateTime, tmpHash );
            }

            // ts is a Windows file time: 100-nanosecond intervals since 1601 in UTC.
            address = address + "&ts=" + dateTime.ToFileTimeUtc().ToString();

            try {
                string reply = wc.DownloadString(address);

                return reply;
            }
            catch (Exception ex) {
                System.Console.WriteLine("error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Runs as fire-and-forget; callers cannot await it or see its errors.
        /// </summary>
        public static async void sendToken() {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "command", "setToken" },
                { "tokenType", "0" }
            };

            if (curToken == null)
            {
                // Only asks Firebase when no token is cached, so a token set elsewhere is sent as
                // is.
                curToken = (await Firebase.Messaging.FirebaseMessaging.Instance.GetToken()).ToString();
            }

            if (curToken == null)
            {
                return;
            }

            data.Add("tokenValue", curToken);
            data.Add("email", username);

            sendGetMessageToServer(data, null, null);

            System.Console.WriteLine("Token correctly sent to the server");
        }

        /// <summary>
        /// Sends the current cached token and email; if either is null, the value goes out empty
        /// because sendGetMessageToServer turns nulls into "".
        /// </summary>
        public static void removeToken()
        {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "command", "delToken" },
                { "tokenType", "0" },
                { "tokenValue", curToken },
                { "email", username }
            };

            sendGetMessageToServer(data, null, null);

            System.Console.WriteLine("Token correctly removed from the server");
        }

        /// <summary>
        /// Hashes "credential|filetime|salt"; a null unpwdHash joins as empty text, giving
        /// "|T|salt" before hashing.
        /// </summary>
        public static string getAuthToken(DateTime dateTime, string tmpHash = null)
        {
            if (tmpHash == null)
            {
                return (GlobalValues.unpwdHash + "|" + dateTime.ToFileTimeUtc().ToString() + "|" + cryptoSalt).sha256();
            }
            else
            {
                return (tmpHash + "|" + dateTime.ToFileTimeUtc().ToString() + "|" + cryptoSalt).sha256();
            }
        }

        /// <summary>
        /// UI changes are marshalled to the activity's UI thread, since callers may run on
        /// background threads.
        /// </summary>
        public static void ShowWait(string message = "Loading")
        {
            if (mainVC == null)
                return;

            mainVC.RunOnUiThread(() => {
                if (mainVC != null)
                    mainVC.showLoadingOverlay(true);

                mainVC.SetOverlayText(message);
            });
        }

        public static Button CancelButton() {
            return mainVC.GetCancelButton();
        }

        public static void WaitingMessage(string message, int percent)
        {
            if (mainVC == null)
                return;

            mainVC.RunOnUiThread(() => {
                mainVC.SetOverlayText(message, percent);
            });
        }

        public static void HideWait()
        {
            if (mainVC == null)
                return;

            mainVC.RunOnUiThread(() => {
                if (mainVC != null)
                    mainVC.showLoadingOverlay(false);

                // Resets the text to the same default ShowWait uses.
                mainVC.SetOverlayText("Loading");
            });
        }
    }
}
