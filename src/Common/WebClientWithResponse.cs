/*
 * A WebClient that keeps the status code, cookies and body bytes of the last HTTP response. It
 * then hands the base client a buffered copy of that response to read as usual.
 */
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
			// Non-HTTP responses pass through untouched and leave the properties from the previous
			// request.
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
				// the body is read: the base client reads it again from memory
				response = new BufferedResponse(response, Response);
			}
			return response;
		}

		/// <summary>
		/// Replays the buffered body from memory and delegates headers, content type, URI and Close
		/// to the wrapped response; its setters ignore writes.
		/// </summary>
		private class BufferedResponse : WebResponse
		{
			private readonly WebResponse response;
			private readonly byte[] body;

			public BufferedResponse(WebResponse response, byte[] body)
			{
				this.response = response;
				this.body = body;
			}

			/// <summary>
			/// A new stream is created on each call, so the body can be read more than once.
			/// </summary>
			public override System.IO.Stream GetResponseStream() => new System.IO.MemoryStream(body);
			public override long ContentLength { get => body.Length; set { } }
			public override string ContentType { get => response.ContentType; set { } }
			public override WebHeaderCollection Headers => response.Headers;
			public override Uri ResponseUri => response.ResponseUri;
			public override void Close() => response.Close();
		}
	}



}
