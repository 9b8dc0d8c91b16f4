// Stand-in for Android.Webkit of Xamarin.Android: WebView loads pages with real HTTP requests (carrying CookieManager's
// cookies and keeping the ones the server sets), reads file:// pages from disk, and reports to its WebViewClient.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
#pragma warning disable CS0612 // the WebView itself calls the callbacks the app overrides, old ones included

namespace Android.Webkit
{
	public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8, BadUrl = -12, File = -13, FileNotFound = -14, FailedSslHandshake = -11 }

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
		public bool AllowFileAccess { get; set; } = true;
		public bool AllowContentAccess { get; set; } = true;
		public bool DomStorageEnabled { get; set; }
	}

	public class WebView : View
	{
		static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
		WebViewClient client = new WebViewClient();
		int generation;
		public WebView(Context context) : base(context) { }

		public WebSettings Settings { get; } = new WebSettings();
		public WebChromeClient WebChromeClient { get; private set; }
		public string Url { get; private set; }
		public string Title { get; private set; }
		// The page's source as received, and whether a load is under way.
		public string Html { get; private set; }
		public bool Loading { get; private set; }
		internal bool AcceptThirdPartyCookies { get; set; }

		public void SetWebViewClient(WebViewClient client) => this.client = client ?? new WebViewClient();
		public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;

		public void LoadUrl(string url) => Load(url, null);
		/// <summary>
		/// The encoding argument is ignored here; Android uses it to read the data.
		/// </summary>
		public void LoadData(string data, string mimeType, string encoding) => Load("data:" + mimeType + "," + data, data);
		/// <summary>
		/// The mime type, encoding and history URL are ignored here, unlike Android, which uses
		/// them for the page's type, decoding and history.
		/// </summary>
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Load(baseUrl ?? "about:blank", data);

		/// <summary>
		/// Only the current URL is saved, and RestoreState loads it again; Android saves and
		/// restores the back and forward history.
		/// </summary>
		public void SaveState(Bundle outState) => outState.PutString("webview.url", Url);
		public void RestoreState(Bundle inState)
		{
			var url = inState?.GetString("webview.url");
			if (url != null) LoadUrl(url);
		}

		// A new load replaces the one under way: the older one's results are dropped.
		void Load(string url, string content)
		{
			int gen;
			lock (http) gen = ++generation;
			Url = url; Title = null; Loading = true;
			bool Current() { lock (http) return gen == generation; }
			Device.Post(() => { if (Current()) client.OnPageStarted(this, url, null); });
			Task.Run(async () =>
			{
				try
				{
					var page = content ?? await Fetch(url, Current);
					if (page == null) return;
					Device.Post(() =>
					{
						if (!Current()) return;
						Html = page; Loading = false;
						var title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
						Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : null;
						client.OnPageFinished(this, Url);
					});
				}
				catch (Exception e)
				{
					var (code, text) = Error(e);
					Device.Post(() =>
					{
						if (!Current()) return;
						Html = null; Loading = false;
						client.OnReceivedError(this, code, text, url);
						if (Current()) client.OnPageFinished(this, url);
					});
				}
			});
		}

		// The page at `url`, following redirects unless the client takes them over (then null).
		async Task<string> Fetch(string url, Func<bool> current)
		{
			if (url == "about:blank") return "";
			if (url.StartsWith("file://"))
			{
				if (!Settings.AllowFileAccess) throw new UnauthorizedAccessException();
				return File.ReadAllText(Uri.UnescapeDataString(url.Substring(7).Split('?', '#')[0]));
			}
			for (int hops = 0; hops < 20; hops++)
			{
				var uri = new Uri(url);
				var request = new HttpRequestMessage(HttpMethod.Get, uri);
				var cookies = CookieManager.Instance.GetCookie(url);
				if (!string.IsNullOrEmpty(cookies)) request.Headers.Add("Cookie", cookies);
				using var response = await http.SendAsync(request);
				if (response.Headers.TryGetValues("Set-Cookie", out var set))
					foreach (var c in set) CookieManager.Instance.Receive(uri, c);
				int status = (int)response.StatusCode;
				if (status >= 300 && status < 400 && response.Headers.Location != null)
				{
					var next = new Uri(uri, response.Headers.Location).ToString();
					var asked = new TaskCompletionSource<bool>();
					Device.Post(() => { try { asked.SetResult(current() && client.ShouldOverrideUrlLoading(this, next)); } catch (Exception e) { asked.SetException(e); } });
					if (await asked.Task || !current()) return null;
					url = next; Url = next;
					continue;
				}
				var page = await response.Content.ReadAsStringAsync();
				if (status >= 400)
				{
					// The client gets an empty request and response that carry no URL, status or
					// headers; Android's give the failing request and the server's reply.
					var req = new Request();
					var res = new WebResourceResponse();
					Device.Post(() => { if (current()) client.OnReceivedHttpError(this, req, res); });
				}
				return page;
			}
			throw new HttpRequestException("too many redirects");
		}

		static (ClientError, string) Error(Exception e)
		{
			switch (e)
			{
				case FileNotFoundException _:
				case DirectoryNotFoundException _: return (ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND");
				case UnauthorizedAccessException _: return (ClientError.File, "net::ERR_ACCESS_DENIED");
				case UriFormatException _: return (ClientError.BadUrl, "net::ERR_INVALID_URL");
				case TaskCanceledException _: return (ClientError.Timeout, "net::ERR_TIMED_OUT");
				case HttpRequestException h when h.HttpRequestError == HttpRequestError.NameResolutionError: return (ClientError.HostLookup, "net::ERR_NAME_NOT_RESOLVED");
				case HttpRequestException h when h.HttpRequestError == HttpRequestError.SecureConnectionError: return (ClientError.FailedSslHandshake, "net::ERR_SSL_PROTOCOL_ERROR");
				case HttpRequestException h when h.HttpRequestError == HttpRequestError.ConnectionError: return (ClientError.Connect, "net::ERR_CONNECTION_REFUSED");
				default: return (ClientError.Unknown, "net::ERR_FAILED " + e.Message);
			}
		}

		public override string Describe() => Line(Quote(Url) + (Title != null ? " title " + Quote(Title) : "") + (Loading ? " loading" : "") + (Text() is string t && t != "" ? " text " + Quote(t) : ""));

		// What the page shows: its body's text, without markup.
		string Text()
		{
			if (Html == null) return null;
			var body = Regex.Replace(Regex.Replace(Html, "(?s)<head.*?</head>|<script.*?</script>|<style.*?</style>", "", RegexOptions.IgnoreCase), "<[^>]*>", " ");
			var text = Regex.Replace(WebUtility.HtmlDecode(body), @"\s+", " ").Trim();
			return text.Length > 160 ? text.Substring(0, 160) + "..." : text;
		}

		class Request : Java.Lang.Object, IWebResourceRequest
		{
		}
	}

	public interface IWebResourceRequest
	{
	}

	public class WebResourceResponse : Java.Lang.Object
	{
	}

	// What a WebView reports while it loads; by default it follows every link and redirect itself.
	public class WebViewClient : Java.Lang.Object
	{
		/// <summary>
		/// The WebView here asks this only for server redirects, since it follows no links; Android
		/// also asks when the page navigates to a link.
		/// </summary>
		[Obsolete] public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
		[Obsolete] public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
	}

	public interface IValueCallback
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	// Asked by the page for browser services; a page's file input asks for a file through OnShowFileChooser.
	public class WebChromeClient : Java.Lang.Object
	{
		public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

		public abstract class FileChooserParams : Java.Lang.Object
		{
		}
	}

	// One cookie jar for every WebView, like the browser's.
	public class CookieManager : Java.Lang.Object
	{
		CookieContainer jar = new CookieContainer();
		bool accept = true;
		public static CookieManager Instance { get; } = new CookieManager();
		public static bool AcceptFileSchemeCookies { get; private set; }
		public static void SetAcceptFileSchemeCookies(bool accept) => AcceptFileSchemeCookies = accept;

		public void SetAcceptCookie(bool accept) => this.accept = accept;
		/// <summary>
		/// The flag is stored on the WebView, but the requests here never consult it; in Android it
		/// decides whether third-party cookies are sent and kept.
		/// </summary>
		public void SetAcceptThirdPartyCookies(WebView webview, bool accept) => webview.AcceptThirdPartyCookies = accept;

		// `value` as in a Set-Cookie header; a cookie whose Domain does not cover the URL's host is refused, as browsers do.
		public void SetCookie(string url, string value) => Receive(new Uri(url), value);

		internal void Receive(Uri uri, string setCookie)
		{
			if (!accept) return;
			try { jar.SetCookies(uri, setCookie); } catch (CookieException) { }
		}

		public string GetCookie(string url) => accept ? jar.GetCookieHeader(new Uri(url)) : null;

		// Drops the cookies without an expiry date.
		public void RemoveSessionCookie()
		{
			var kept = new CookieContainer();
			foreach (var c in jar.GetAllCookies().Where(c => c.Expires != DateTime.MinValue && !c.Expired)) kept.Add(c);
			jar = kept;
		}
	}

	// Cookies live in CookieManager's one jar already, so there is nothing to copy.
	public class CookieSyncManager : Java.Lang.Object
	{
		public static CookieSyncManager Instance { get; private set; }
		public static CookieSyncManager CreateInstance(Context context) => Instance ??= new CookieSyncManager();
		public void Sync() { }
	}
}
