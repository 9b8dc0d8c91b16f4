/*
 * Extension helpers for hashing strings, listing every cookie in a CookieContainer, and binary
 * round-tripping objects.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Polly;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;


namespace DominaCloud
{
	public static class extensions
	{
		public static string sha256(this string text)
		{
			var crypt = new SHA256Managed();
			var hash = new StringBuilder();
			byte[] crypto = crypt.ComputeHash(Encoding.UTF8.GetBytes(text));
			foreach (byte theByte in crypto)
			{
				// Two lowercase hex digits per byte, so the result is always 64 characters.
				hash.Append(theByte.ToString("x2"));
			}
			return hash.ToString();
		}


		public static IEnumerable<Cookie> GetAllCookies(this CookieContainer cookieContainer)
		{
			// Reads the container's private domain table by reflection; if the runtime names the
			// field differently, GetField returns null and this line throws.
			var domains = (Hashtable)cookieContainer.GetType().GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cookieContainer);

			var cookies = new List<Cookie>();

			// Enumeration can throw InvalidOperationException if the table changes meanwhile. This
			// policy retries three times, one second apart, blocking the thread, for up to four
			// attempts.
			var policy =
						Policy
						  .Handle<InvalidOperationException>()
						  .WaitAndRetry(
										new[]
										{
											TimeSpan.FromSeconds(1),
											TimeSpan.FromSeconds(1),
											TimeSpan.FromSeconds(1)
										}
								  );

			var result =
				policy.Execute(() =>
				{
					// Cleared at each attempt so that a retry does not add cookies twice.
					cookies.Clear();
					foreach (DictionaryEntry domain in domains)
					{
						var pathList = (SortedList)domain.Value.GetType().GetField("m_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(domain.Value);
						foreach (var pathEntry in pathList)
						{
							var pathCookies = (CookieCollection)((DictionaryEntry)pathEntry).Value;
							foreach (Cookie cookie in pathCookies)
							{
								cookies.Add(cookie);
							}
						}
					}

					return cookies;
				});

			return result;
		}

		public static byte[] ToByteArray(this object obj)
		{
			BinaryFormatter bf = new BinaryFormatter();
			using (MemoryStream ms = new MemoryStream())
			{
				bf.Serialize(ms, obj);
				return ms.ToArray();
			}
		}

		public static object ToObject(this byte[] arrBytes)
		{
			using (var memStream = new MemoryStream())
			{
				var binForm = new BinaryFormatter();
				memStream.Write(arrBytes, 0, arrBytes.Length);
				// Write leaves the position at the end, so the stream is rewound before
				// deserializing.
				memStream.Seek(0, SeekOrigin.Begin);
				return binForm.Deserialize(memStream);
			}
		}


	}

}
