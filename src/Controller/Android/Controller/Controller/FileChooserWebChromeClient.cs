using System;
using Android.App;
using Android.Webkit;

namespace FileUpload
{
    // Lets a page of the web view pick a file: the activity shows the chooser and hands the chosen Uri to the callback.
    public class FileChooserWebChromeClient : WebChromeClient
    {
        Action<IValueCallback, string, string> callback;

        // activity: the one that starts the chooser for the page (its callback does)
        public FileChooserWebChromeClient(Action<IValueCallback, string, string> callback, Activity activity)
        {
            this.callback = callback;
        }

        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            callback(new UriArrayCallback(filePathCallback), null, null);
            return true;
        }

        // the activity answers with one Uri (or null), the page waits for an array of them
        class UriArrayCallback : Java.Lang.Object, IValueCallback
        {
            IValueCallback target;

            public UriArrayCallback(IValueCallback target)
            {
                this.target = target;
            }

            public void OnReceiveValue(Java.Lang.Object value)
            {
                target.OnReceiveValue(value == null ? null : Java.Lang.Object.FromArray(new[] { (Android.Net.Uri)value }));
            }
        }
    }
}
