// Stand-in for Android.OS of Xamarin.Android: Bundle, Build, binder tokens.
using System.Collections.Generic;

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public void PutString(string key, string value) => values[key] = value;
		public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
		public void PutBoolean(string key, bool value) => values[key] = value;
		public bool GetBoolean(string key) => values.TryGetValue(key, out var v) && v is bool b && b;
	}

	/// <summary>
	/// Only O and Tiramisu exist here, whereas the real enum has one member per API level.
	/// </summary>
	public enum BuildVersionCodes { O = 26, Tiramisu = 33 }

	public static class Build
	{
		public static class VERSION
		{
			// The stand-in phone runs Android 13.
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}

	public interface IBinder { }

	public class Binder : Java.Lang.Object, IBinder { }
}
