/*
 * Shows a registration screen whose web view first displays a local HTML page with a loading
 * message, and whose next button moves on to AccountNuovoConfermaFragment. OnCreateView builds the
 * whole screen, while OnResume only asks the main activity to show its back control.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Newtonsoft.Json;
using DominaCloud;
using System.Net.Http;
using System.Net.Http.Headers;
using Plugin.CurrentActivity;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using Timer = System.Timers.Timer;
using Java.Lang;

namespace DominaCloud.Fragments
{
    public class AccountNuovoFragment : AndroidX.Fragment.App.Fragment
    {

        /// <summary>
        /// Set in OnCreateView, so it is null before that call.
        /// </summary>
        WebView webview;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);

        }



        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {


            View view = inflater.Inflate(Resource.Layout.account_registration_terms, container, false);

            webview = view.FindViewById<WebView>(Resource.Id.terms);
            webview.Settings.AllowContentAccess = true;
            webview.Settings.AllowFileAccess = true;
            webview.Settings.DomStorageEnabled = true;

            // The page is built as one string: a CSS block for 12px black text on a light grey
            // background, then the localized loading text from the main activity, then the closing
            // tags. It is loaded with a null base URL and a null history URL.
            string myHtmlString = "<html><style type=\"text/css\">body{font-size:12px;color:#000000;background-color:#dddddd;}</style><body>";
            myHtmlString += GlobalValues.mainVC.GetString(Resource.String.loadingtarrif);
            myHtmlString += "</body></html>";
            webview.LoadDataWithBaseURL(null, myHtmlString, "text/html", "utf8", null);


            WebViewClientOverride wcc = new WebViewClientOverride();
            wcc.PageLoadError += (string s) =>
            {
                
            };
            webview.SetWebViewClient(wcc);

            Button btn = view.FindViewById<Button>(Resource.Id.buttonnext);
            // Replaces the content of framelayout with the confirmation fragment and adds the step
            // to the back stack, so pressing back returns to this screen.
            btn.Click += (sender, e) =>
            {
                AndroidX.Fragment.App.FragmentTransaction transaction = FragmentManager.BeginTransaction();
                AccountNuovoConfermaFragment fragment = new AccountNuovoConfermaFragment();
                transaction.Replace(Resource.Id.framelayout, fragment);
                transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentOpen);
                transaction.AddToBackStack(null);
                transaction.Commit();
            };


            return view;
        }


    }
}
