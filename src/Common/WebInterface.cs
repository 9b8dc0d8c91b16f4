/*
 * Wraps an HttpClient on the Android handler with a CookieContainer, so cookies set by responses
 * are sent on later requests through the same instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Android.Net;
using System.Net;
using System.Collections.Generic;

namespace DominaCloud
{
	public class WebInterface
	{
		private HttpClient _client;
		public CookieContainer cookies;
		public Uri baseUrl;

		public WebInterface()
		{
			cookies = new CookieContainer();
			var androidHandler = new AndroidClientHandler { CookieContainer = cookies };
			_client = new HttpClient(androidHandler);
		}

		/// <summary>
		/// Passing one container to several instances lets them share session cookies.
		/// </summary>
		public WebInterface(CookieContainer container)
		{
			cookies = container;
			var androidHandler = new AndroidClientHandler { CookieContainer = cookies };
			_client = new HttpClient(androidHandler);
		}


		public async Task<HttpResponseMessage> MakePostRequest(string resource, Dictionary<string, string> data, DateTime? requestDate = null)
		{
			try
			{
				
				var form = new FormUrlEncodedContent(data);
				// Any exception, including a network failure or a relative resource with no base
				// address, is logged and turns into a null result.
				var result = await _client.PostAsync(resource, form);
				baseUrl = _client.BaseAddress;

				return result;
			}
			catch(Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return null;
			}
		}

		public async Task<HttpResponseMessage> MakeGetRequest(string resource, int connTimeout, DateTime? requestDate = null)
		{
			try
			{
				HttpRequestMessage request = new HttpRequestMessage
				{
					RequestUri = new Uri(resource),
					Method = HttpMethod.Get,
				};

				baseUrl = _client.BaseAddress;

				// Cancels after connTimeout seconds; for example, 10 gives up after ten seconds,
				// and the cancellation exception is caught below and returns null.
				using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(connTimeout));
				var response = await _client.SendAsync(request, timeout.Token);
				// The caller owns the returned message.
				return response;
			}
			catch(Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return null;
			}
		}
	}



}
