/*
 * Forwards WebView page events as PageLoadStarted, PageLoadFinished and PageLoadError. On a load
 * error it shows a blank data: page, and the error flag stays set until the next non-data page
 * starts, so the failed load never reports finished. Pages loaded as data: URLs raise no start or
 * finish events.
 */
using System;
using Android.Webkit;
using Xamarin.Essentials;

namespace DominaCloud
{
    public class WebViewClientOverride : WebViewClient
    {

        public event loadStarted PageLoadStarted;
        public event loadFinished PageLoadFinished;
        public event loadError PageLoadError;

        bool error = false;

        [Obsolete]
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // Every link is loaded in the same view instead of being passed to another app.
            view.LoadUrl(url);
            return true;
        }

        public override void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);

            if (!url.StartsWith("data:", StringComparison.CurrentCulture))
            {
                error = false;

                PageLoadStarted?.Invoke();
            }

        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            if (!error)
            {
                if (!url.StartsWith("data:", StringComparison.CurrentCulture))
                {
                    PageLoadFinished?.Invoke();

                }
            }
        }

        /// <summary>
        /// HTTP error statuses do not set the error flag, so such pages still raise
        /// PageLoadFinished.
        /// </summary>
        public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {
            base.OnReceivedHttpError(view, request, errorResponse);
        }

        [Obsolete]
        public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
        {
            error = true;

            var custom_html = "<html></html>";
            // The replacement page is a data: load, which OnPageStarted ignores, so the flag is
            // not reset.
            view.LoadData(custom_html, "text/html", null);

            // Perform any additional tasks like alerting the user
            if (PageLoadError != null)
                PageLoadError(description);
        }
    }
}
