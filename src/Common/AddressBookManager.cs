/*
 * Persists the app's local data as files in the personal folder. Credentials, the device address
 * book, the IoT book and geofence events are stored as XML through XmlSerializer, and the geofence
 * log is stored as plain text lines. Each Get method reads a whole file and each Save method
 * overwrites it. One semaphore serialises access to the address book and the IoT book, which share
 * it; the other files are read and written without locking. IoT network names and passwords are
 * encrypted on save and decrypted on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace DominaCloud
{


	public static class AddressBookManager
	{

		public static string addpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "addressbook.xml");
		public static string iotpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iotbook.xml");
		public static string credpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "credentials.xml");
		public static string logpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "log.xml");
		public static string eventspath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "geoevents.xml");

		/// <summary>
		/// This single-slot lock is shared by the address-book and IoT-book methods, so only one of
		/// them at a time touches either file.
		/// </summary>
		static SemaphoreSlim addbsem = new SemaphoreSlim(1, 1);

		public static authInfo GetAuthInfo()
		{
			// No saved credentials yields null; a file that fails to deserialize throws to the
			// caller, since nothing here catches it.
			if (!File.Exists(credpath))
			{
				return null;
			}

			authInfo result;

			using (var streamReader = new StreamReader(credpath))
			{
				var xml = streamReader.ReadToEnd();
				result = Deserialize<authInfo>(xml);
			}

			if (result != null)
			{
				return result;
			}

			return null;

		}

		public static void SaveAuthinfo(authInfo inf)
		{
			// overwrite
			using (StreamWriter writer = new StreamWriter(credpath, false))
			{
				var serializedString = Serialize(inf).ToString();
				writer.WriteLine(serializedString);
				serializedString = null;
				writer.Close();
			}
		}

		public static List<string> GetGeoFencingLog()
		{
			if (!File.Exists(logpath))
			{
				// A missing log gives an empty list.
				return new List<string>();
			}

			List<string> result = new List<string>();

			using (var streamReader = new StreamReader(logpath))
			{
				string line;
				// Each line becomes one entry, matching SaveGeoFencingLog, which writes one line
				// per entry.
				while ((line = streamReader.ReadLine()) != null)
				{
					result.Add(line);
				}
			}

			if (result != null)
			{
				return result;
			}

			return null;
		
		}

		public static List<deviceInfo> GetAddressBook()
		{
			addbsem.Wait();
			try
			{
				if (!File.Exists(addpath))
				{
					return new List<deviceInfo>();
				}

				List<deviceInfo> result;

				using (var streamReader = new StreamReader(addpath))
				{
					var xml = streamReader.ReadToEnd();
					try
					{
						result = Deserialize<List<deviceInfo>>(xml);
					}
					catch (Exception e)
					{
						// Unreadable XML is treated as an empty address book; other failures, such
						// as an I/O error, reach the outer catch and return null.
						return new List<deviceInfo>();
					}
				}

				if (result != null)
				{
					return result;
				}

				return null;

			}
			catch
			{
				return null;
			}
			finally
			{
				// The semaphore is released in finally, including on the early returns, so the
				// lock is not leaked.
				addbsem.Release();
			}
		}

		/// <summary>
		/// Any write error is ignored, and the semaphore is still released in finally.
		/// </summary>
		public static void SaveAddressBook(List<deviceInfo> devs)
		{
			addbsem.Wait();
			try
			{
				// overwrite
				using (StreamWriter writer = new StreamWriter(addpath, false))
				{
					var serializedString = Serialize(devs).ToString();
					writer.WriteLine(serializedString);
					serializedString = null;
					writer.Close();
				}
			}
			catch
			{

			}
			finally
			{
				addbsem.Release();
			}
			
		}

		public static List<deviceInfoIOT> GetIOTBook()
		{
			addbsem.Wait();
			try
			{
				if (!File.Exists(iotpath))
				{
					return new List<deviceInfoIOT>();
				}

				List<deviceInfoIOT> result;

				using (var streamReader = new StreamReader(iotpath))
				{
					try
					{
						var xml = streamReader.ReadToEnd();
						result = Deserialize<List<deviceInfoIOT>>(xml);
					}
					catch (Exception e)
					{
						return new List<deviceInfoIOT>();
					}
				}

				if (result != null)
				{
					foreach (var device in result)
					{
						// Decryption is done per field and its failures are ignored, so a value
						// that cannot be deciphered stays as stored.
						try
						{
							if (device.Ssid != null)
							{
								device.Ssid = dominacloud_ios.ServiceClasses.AveIOT.decipherData(device.Ssid);
							}

							if (device.Pwd != null)
							{
								device.Pwd = dominacloud_ios.ServiceClasses.AveIOT.decipherData(device.Pwd);
							}
						}
						catch (Exception)
						{
				

						}
					}

					return result;
				}

				return null;

			}
			catch
			{
				// Any other failure in this method yields an empty list rather than null.
				return new List<deviceInfoIOT>();
			}
			finally
			{
				addbsem.Release();
			}
		}

		public static void SaveIOTBook(List<deviceInfoIOT> devs)
		{
			// encrypt anyway, on a copy: the caller's list keeps its plain values
			devs = Deserialize<List<deviceInfoIOT>>(Serialize(devs));
			// Encryption happens before the semaphore is taken, so the lock is held only for the
			// file write.
			foreach (var device in devs)
			{
				if (device.Ssid != null) 
				{
					device.Ssid = dominacloud_ios.ServiceClasses.AveIOT.generateEncryptedData(device.Ssid);
 				}

				if (device.Pwd != null)
				{
					device.Pwd = dominacloud_ios.ServiceClasses.AveIOT.generateEncryptedData(device.Pwd);
				}
			}

			addbsem.Wait();
			try
			{
				// overwrite
				using (StreamWriter writer = new StreamWriter(iotpath, false))
				{
					var serializedString = Serialize(devs).ToString();
					writer.WriteLine(serializedString);
					serializedString = null;
					writer.Close();
				}
			}
			catch
			{
				Console.WriteLine("Error occured saving Addressbook");
			}
			finally
			{
				addbsem.Release();
			}

		}

		public static List<GFEvent> GetGeoEvents()
		{
			if (!File.Exists(eventspath))
			{
				return new List<GFEvent>();
			}

			List<GFEvent> result;

			using (var streamReader = new StreamReader(eventspath))
			{
				var xml = streamReader.ReadToEnd();
				// As in GetAuthInfo, a malformed events file throws to the caller.
				result = Deserialize<List<GFEvent>>(xml);
			}

			if (result != null)
			{
				return result;
			}

			return null;

		}

		public static void SaveGeoEvents(List<GFEvent> evs)
		{
			using (StreamWriter writer = new StreamWriter(eventspath, false))
			{
				var serializedString = Serialize(evs).ToString();
				writer.WriteLine(serializedString);
				serializedString = null;
				writer.Close();
			}
		}

		public static void SaveGeoFencingLog(List<string> lines)
		{
			

			// Overwrites the log; an entry containing a newline would come back from
			// GetGeoFencingLog as several entries.
			using (StreamWriter writer = new StreamWriter(logpath, false))
			{
				foreach (var l in lines)
				{
					writer.WriteLine(l);
				}

				writer.Close();
			}

		}

		/// <summary>
		/// Throws if the XML does not match T; the callers above decide whether to catch.
		/// </summary>
		public static T Deserialize<T>(string xml)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			return (T)serializer.Deserialize(new StringReader(xml));
		}

		public static string Serialize(Object o)
		{
			// Uses the runtime type, so a List<deviceInfo> produces the root that
			// Deserialize<List<deviceInfo>> expects.
			XmlSerializer serializer = new XmlSerializer(o.GetType());

			try
			{
				string ret;

				using (var stream = new StringWriter())
				{
					serializer.Serialize(stream, o);
					ret = stream.ToString();
				}

				System.GC.Collect();
				return ret;
			}
			catch
			{
				// Any serialization error yields an empty string, which callers write out as-is,
				// leaving a file with just a line break.
				return "";
			}
			finally
			{
				serializer = null;
				System.GC.Collect();
			}
		}

	}
}
