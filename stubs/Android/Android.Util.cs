// Stand-in for Android.Util: the log (written to standard error with level and tag, as logcat shows it) and the
// screen's metrics of a common phone.
namespace Android.Util
{
	public static class Log
	{
		static int Write(string level, string tag, string msg) { System.Console.Error.WriteLine(level + "/" + tag + ": " + msg); return 0; }
		/// <summary>
		/// Returns 0 here; Android's Log.d returns the number of bytes written.
		/// </summary>
		public static int Debug(string tag, string msg) => Write("D", tag, msg);
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; set; } = 1080;
		public float Density { get; set; } = 2.625f;
	}
}
