/*
 * Shows one WebView with either a remote address or a local embedded page, and lays a loading or
 * error popup, a drawer menu and a short tutorial overlay over it. OnCreate reads the launching
 * intent's extras, wires the views and installs a WebViewClientOverride. Its start, finish and
 * error events drive loadStarted, loadFinished and the error popup. OnCreate also writes any
 * passed cookies into the shared CookieManager. The page itself is loaded in OnResume, not
 * OnCreate, and only on the first resume or whenever GlobalValues.discardWebview is set, in which
 * case OnPause blanks it. Web file uploads and StartActivity with a callback both end in
 * OnActivityResult, which hands the result to whichever callback is pending.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Extensions;
using Android.Gms.Location;
using Android.Gms.Maps.Model;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.BottomNavigation;
using Google.Android.Material.Navigation;
using Java.Interop;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static Android.Gms.Common.Apis.GoogleApiClient;
using static Android.Gms.Maps.GoogleMap;
using static Android.Provider.Settings;

namespace DominaCloud
{
	/// <summary>
	/// Orientation and screen-size changes are declared as handled here, so rotating does not
	/// recreate the activity and the loaded page stays up; Exported=false keeps other apps from
	/// starting it.
	/// </summary>
	[Activity(Label = "ReloadingWebViewActivity",ConfigurationChanges =Android.Content.PM.ConfigChanges.Orientation|Android.Content.PM.ConfigChanges.ScreenSize,Exported =false)]
    public class ReloadingWebViewActivity : Activity
    {
        RelativeLayout popup;
        WebView wv;
        TextView popupLabel;
        ImageView popupImage;
        ImageButton arrow;
        Button popupBack;
        RelativeLayout tutorial;
        CheckBox chkTutorial;
        TextView txtLoggedin;
        /// <summary>
        /// Cleared by the first finished load that shows the tutorial, so the overlay appears at
        /// most once per activity instance.
        /// </summary>
        bool firstLoad = true;

		/// <summary>
		/// Upload callback handed over by the page's file chooser; it is held until
		/// OnActivityResult delivers a file or null, then cleared.
		/// </summary>
		private IValueCallback _mUploadMessage;
        /// <summary>
        /// Set by the StartActivity overload below; OnActivityResult runs it for the next result,
        /// whatever its request code, then clears it.
        /// </summary>
        private System.Action<int, Android.App.Result, Android.Content.Intent> _resultCallbackValue;
        /// <summary>
        /// True only until the end of the first OnResume, so later resumes skip loading unless
        /// discardWebview asks for it.
        /// </summary>
        bool first_start = true;
		/// <summary>
		/// Request code of the upload chooser, matched in OnActivityResult;
		/// REQUEST_WRITE_EXTERNAL_STORAGE is only checked in OnRequestPermissionsResult.
		/// </summary>
		static readonly int FILE_CHOOSER_RESULT_CODE = 1;
		static readonly int REQUEST_WRITE_EXTERNAL_STORAGE = 2;
		/// <summary>
		/// For a remote page this is the address loaded; with an embedded view it becomes the query
		/// string after "?".
		/// </summary>
		string url;
        /// <summary>
        /// Local file path of a bundled page; null means url is loaded directly.
        /// </summary>
        string embeddedView;
        /// <summary>
        /// Non-null when the activity is recreated from saved state, which makes OnResume leave the
        /// restored WebView alone.
        /// </summary>
        Bundle localSavedInstanceState;
        protected override void OnPause()
        {
            // While paused with discardWebview set, the page is swapped for a blank one; the same
            // flag makes OnResume load it again.
            if (GlobalValues.discardWebview) { wv.LoadUrl("about:blank"); }
            base.OnPause();
        }
        protected override void OnResume()
        {
            base.OnResume();
            if (first_start || GlobalValues.discardWebview)
            {
                // A recreated activity has its WebView history restored by OnRestoreInstanceState
                // before OnResume, so loading here would replace it; discardWebview overrides that
                // because the page was blanked.
                if (localSavedInstanceState == null || GlobalValues.discardWebview)
                {
                    if (this.embeddedView == null) { wv.LoadUrl(this.url); }
                    else
                    {
                        string grouping = "";
                        if (GlobalValues.groupMode == 1) { grouping = "&device_order=dominaplus_family&device_divider=1"; }
                        else if (GlobalValues.groupMode == 2) { grouping = "&device_order=rooms&device_divider=1"; }
                        wv.LoadUrl("file://" + this.embeddedView + "?" + this.url + "&expert_gui=" + (GlobalValues.expertMode ? "1" : "0") + "&lang=" + GlobalValues.selectedLanguage + grouping);
                    }
                }
            }
            first_start = false;
        }
        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);
            this.localSavedInstanceState = savedInstanceState;
            SetContentView(Resource.Layout.Main_t);

            // Missing extras read as null, 0 for lat and lon, and false for "map".
            url = Intent.GetStringExtra("url");
            embeddedView = Intent.GetStringExtra("embeddedView");
            float lat=Intent.GetFloatExtra("lat",0f);
            float lon = Intent.GetFloatExtra("lon", 0f);
            bool grey_map = Intent.GetBooleanExtra("map", false);
            // Keeps the display awake while this activity is in front.
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            wv = FindViewById<WebView>(Resource.Id.webView);
            popup = FindViewById<RelativeLayout>(Resource.Id.popup);
            popupLabel = FindViewById<TextView>(Resource.Id.popupLabel);            
            popupImage = FindViewById<ImageView>(Resource.Id.popupImage);
            arrow = FindViewById<ImageButton>(Resource.Id.topLeftButton);
            popupBack = FindViewById<Button>(Resource.Id.popupBack);

            tutorial = FindViewById<RelativeLayout>(Resource.Id.tutorial);
            chkTutorial = FindViewById<CheckBox>(Resource.Id.chkTutorial);
            chkTutorial.Checked = GlobalValues.showTutorial;
            // The checkbox starts from the saved preference and writes every change back to
            // storage at once.
            chkTutorial.CheckedChange += delegate {
                GlobalValues.showTutorial = chkTutorial.Checked;
                GlobalValues.saveOptions();
            };
            DrawerLayout mDrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            // The logged-in label is looked up each time the drawer opens, and is filled with the
            // user name only while logged in.
            mDrawerLayout.DrawerOpened += delegate {
                txtLoggedin= FindViewById<TextView>(Resource.Id.txtLoggedIn);
                txtLoggedin.Visibility = ViewStates.Visible;
                if(GlobalValues.loggedIn && txtLoggedin!=null){
                    txtLoggedin.Text= GlobalValues.username;
                }
                };
            NavigationView navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            // When the "map" extra is true, the map entry is removed, so the mi_map branch below
            // is never reached.
            if (grey_map) {
                navigationView.Menu.RemoveItem(Resource.Id.mi_map);
            }
            tutorial.Visibility = ViewStates.Invisible;

            wv.Settings.AllowContentAccess = true;
            wv.Settings.AllowFileAccess = true;
            // Fixed dark background shown until a page draws over it.
            wv.SetBackgroundColor(Android.Graphics.Color.Rgb(16, 19, 38));

            popup.Visibility = ViewStates.Gone;
            arrow.Visibility = ViewStates.Gone;

            var client = new WebViewClientOverride();
            // On a load error the error popup replaces the page with a back button that finishes
            // the activity, and the WebView is disabled.
            client.PageLoadError += (string s) =>
            {
                arrow.Visibility = ViewStates.Gone;
                popup.Visibility = ViewStates.Visible;
                popupBack.Visibility = ViewStates.Visible;
                popupImage.SetImageDrawable(ContextCompat.GetDrawable(this, Resource.Drawable.report_problem));
                popupLabel.Text = Resources.GetString(Resource.String.pageLoadError);
                wv.Enabled = false;
            };
            client.PageLoadStarted += loadStarted;
            client.PageLoadFinished += loadFinished;
            wv.SetWebViewClient(client);

            // The "cookies" extra only acts as a switch: when it is non-empty, the cookies come
            // from the "cookiesdict" byte array, whose ToObject result must be exactly this
            // dictionary type or the cast throws InvalidCastException; only the values, name/value
            // pairs, are used.
            string jsonCookies = Intent.GetStringExtra("cookies");
            Dictionary<string,string> dict = null;
			if (!string.IsNullOrEmpty(jsonCookies))
            {
                Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>> cookiesArray = (Dictionary<KeyValuePair<string, string>, KeyValuePair<string, string>>)Intent.GetByteArrayExtra("cookiesdict").ToObject();
                CookieManager.SetAcceptFileSchemeCookies(true);
                CookieManager cm = Android.Webkit.CookieManager.Instance;
                cm.SetAcceptThirdPartyCookies(wv, true);
                cm.SetAcceptCookie(true);
                //global domain cookies
                CookieSyncManager.CreateInstance(this);
                // Existing session cookies are dropped before the passed ones are written.
                cm.RemoveSessionCookie();
                foreach (KeyValuePair<KeyValuePair<string, string>, KeyValuePair<string, string>> cookie in cookiesArray)
                {
                    // Each cookie goes to the host named by the DOMINACLOUD_COOKIE_DOMAIN
                    // environment variable, with a fixed fallback host, marked SameSite=None and
                    // Secure so cross-site HTTPS requests send it; a remote url that does not
                    // contain GlobalValues.connectionHost also gets the cookie on its own address.
                    string portal = System.Environment.GetEnvironmentVariable("DOMINACLOUD_COOKIE_DOMAIN") ?? "portal.example";
                    cm.SetCookie("https://" + portal, cookie.Value.Key + "=" + cookie.Value.Value + "; Domain=" + portal + "; SameSite=None; Secure");  
                    if (embeddedView == null && !url.Contains(GlobalValues.connectionHost)) { cm.SetCookie(url, cookie.Value.Key + "=" + cookie.Value.Value); }
                }
                // Flushes the cookies just written before the page loads in OnResume.
                CookieSyncManager.Instance.Sync();
            }            
            popupBack.Click += (a, b) => {                
                Finish();
            };
            
            //file uploads through webview
            FileUpload.FileChooserWebChromeClient webChromeClient = new FileUpload.FileChooserWebChromeClient((uploadMsg, acceptType, capture) =>
                {
                    _mUploadMessage = uploadMsg;
                    Intent i = new Intent(Intent.ActionGetContent);
                    i.SetType(string.IsNullOrEmpty(acceptType) ? "*/*" : acceptType);
                    i.AddCategory(Intent.CategoryOpenable);
                    StartActivityForResult(Intent.CreateChooser(i, "File Chooser"), FILE_CHOOSER_RESULT_CODE);
                }, this); //pass 'this' so that the class can access StartActivityForResult
            wv.SetWebChromeClient(webChromeClient);
            //end of file upload parts
            wv.Settings.JavaScriptEnabled = true;
            
            // Exit blanks the page before finishing; map opens MapActivity with the coordinates
            // from the launching intent, 0 when they were absent.
            navigationView.NavigationItemSelected += (object sender, NavigationView.NavigationItemSelectedEventArgs e) =>
            {
                switch (e.MenuItem.ItemId)
                {
                    case Resource.Id.mi_exit:  //navigate up
                        wv.LoadUrl("about:blank");
                        Finish();
                        break;
                    case Resource.Id.mi_map: //open map
                        var mapActivity = new Intent(this, typeof(MapActivity));
                        mapActivity.PutExtra("lat",lat);
                        mapActivity.PutExtra("lon", lon);
                        this.StartActivity(mapActivity);
                        break;
                }
            };
            // The arrow is visible only after a page has finished loading, so the drawer can be
            // opened from it only then.
            arrow.Click += (a, b) =>
            {
                mDrawerLayout.OpenDrawer((int)GravityFlags.Start);
            };
        }
        /// <summary>
        /// Shows the loading popup and hides both the arrow and the back button while a page loads.
        /// </summary>
        public void loadStarted()
        {
            arrow.Visibility = ViewStates.Gone;
            popup.Visibility = ViewStates.Visible;
            popupBack.Visibility = ViewStates.Gone;
            popupLabel.Text = Resources.GetString(Resource.String.pageLoading);
            popupImage.SetImageDrawable(ContextCompat.GetDrawable(this, Resource.Drawable.ic_autorenew_white_24dp));
        }
        /// <summary>
        /// On the first finished load with the tutorial enabled, the overlay shows for 2.5 seconds;
        /// a background task sleeps and then posts the hide back to the UI thread, because views
        /// can only be changed there.
        /// </summary>
        public void loadFinished()
        {
            arrow.Visibility = ViewStates.Visible;
            popup.Visibility = ViewStates.Gone;

            if (GlobalValues.showTutorial && firstLoad)
            {
                firstLoad = false;
                tutorial.Visibility=ViewStates.Visible;
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(2500);
                    this.RunOnUiThread(() =>
                    {
                        tutorial.Visibility=ViewStates.Gone;
                    });
                });
            }
        }
        public override void OnBackPressed()
		{
            base.OnBackPressed();
			// Runs after the default handling finishes the activity, and blanks the page as it
			// closes.
			wv.LoadUrl("about:blank");
		}
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // The WebView history goes into the bundle so a recreated activity can restore it in
            // OnRestoreInstanceState.
            if (wv != null)
            {
                wv.SaveState(outState);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);

            if (wv != null)
            {
                wv.RestoreState(savedInstanceState);
            }

        }
        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent intent)
		{
            // A stored callback receives the result first, for any request code, and is cleared so
            // it serves only one result.
            if (_resultCallbackValue != null)
            {
                _resultCallbackValue(requestCode, resultCode, intent);
                _resultCallbackValue = null;
            }
            if (requestCode == FILE_CHOOSER_RESULT_CODE)
			{
				if (null == _mUploadMessage) return;
				// Cancelling the picker or getting no intent passes null, which tells the page no
				// file was chosen; clearing the callback lets the next upload start fresh.
				var result = intent == null || resultCode != Android.App.Result.Ok ? null : intent.Data;
				_mUploadMessage.OnReceiveValue(result);
				_mUploadMessage = null;
			}
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			// The result is only written to the console.
			if (requestCode == REQUEST_WRITE_EXTERNAL_STORAGE)
			{
				if (grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
				{
					Console.WriteLine("permission granted");
				}
				else
				{
					Console.WriteLine("permission denied");
				}
			}
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}
        #region resultActivity
        /// <summary>
        /// starts an activity and executed a callback with the result
        /// </summary>
        /// <param name="intent"></param>
        /// <param name="requestCode"></param>
        /// <param name="resultCallback"></param>
        public void StartActivity(Android.Content.Intent intent, int requestCode, System.Action<int, Android.App.Result, Android.Content.Intent> resultCallback)
        {
            // There is one callback slot, so a second call before a result arrives replaces the
            // first callback.
            _resultCallbackValue = resultCallback;
            StartActivityForResult(intent, requestCode);
        }
        #endregion
    }
}
