using System;
using System.Net;
using System.Collections.Generic;

namespace DominaCloud
{
	public class WebClientWithResponse : WebClient
	{
		public byte[] Response { get; private set; }
		public HttpStatusCode ResponseCode { get; private set; }
		public CookieCollection ResponseCookies { get; private set; }

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			WebResponse response = base.GetWebResponse(request);
			var httpResponse = response as HttpWebResponse;
			if (httpResponse != null)
			{
				ResponseCode = httpResponse.StatusCode;
				ResponseCookies = httpResponse.Cookies;
				using (var stream = httpResponse.GetResponseStream())
				using (var memStream = new System.IO.MemoryStream())
				{
					stream.CopyTo(memStream);
					Response = memStream.ToArray();
				}
			}
			return response;
		}
	}



}
