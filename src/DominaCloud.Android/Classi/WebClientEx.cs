/*
 * Extends WebClient so one CookieContainer is shared across requests. Each request it creates gets
 * that container and a 3000 ms timeout, and cookies from every HTTP response, for both synchronous
 * and asynchronous calls, are added back to it, keeping a session between calls.
 */
using System;
using System.Net;

namespace DominaCloud
{

	public class WebClientEx : WebClient
	{
		/// <summary>
		/// The initializer's container is replaced by the one passed to the constructor.
		/// </summary>
		private CookieContainer container = new CookieContainer();

		public WebClientEx(CookieContainer container)
		{
			this.container = container;
		}

		public CookieContainer CookieContainer
		{
			get { return container; }
			set { container = value; }
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			request.Timeout = 3000;
			var httpRequest = request as HttpWebRequest;
			if (httpRequest != null)
			{
				httpRequest.CookieContainer = container;
			}
			return request;
		}

		protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
		{
			WebResponse response = base.GetWebResponse(request, result);
			ReadCookies(response);
			return response;
		}

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			WebResponse response = base.GetWebResponse(request);
			ReadCookies(response);
			return response;
		}

		private void ReadCookies(WebResponse r)
		{
			var response = r as HttpWebResponse;
			if (response != null)
			{
				CookieCollection cookies = response.Cookies;
				container.Add(cookies);
			}
		}
	}


}
