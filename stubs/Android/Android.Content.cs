// Stand-in for Android.Content of Xamarin.Android: Context, Intent, BroadcastReceiver, Resources read from the app's res files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Runtime;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0 }

	public class Context : Java.Lang.Object
	{
		public const string ActivityService = "activity", ConnectivityService = "connectivity", InputMethodService = "input_method",
			LocationService = "location", NotificationService = "notification", WifiService = "wifi";
		public virtual Res.Resources Resources => Res.Resources.System;
		public virtual Context ApplicationContext => Application.Context;
		public virtual string PackageName => Device.PackageName;
		public virtual PM.PackageManager PackageManager => new PM.PackageManager();
		public Res.AssetManager Assets => new Res.AssetManager();
		public string GetString(int resId) => Resources.GetString(resId);
		public virtual Java.Lang.Object GetSystemService(string name) => Device.SystemService(name);
		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => FilePreferences.Open(name);
		public virtual void StartActivity(Intent intent) => Device.Post(() => Device.Launch(intent, null, -1));
		public virtual void SendBroadcast(Intent intent) => Device.Post(() => Device.Broadcast(this, intent));
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
		public ContextWrapper(Context baseContext) { BaseContext = baseContext; }
		// The handle a Java-side object would wrap: the device has none to hand over.
		public ContextWrapper(IntPtr handle, JniHandleOwnership transfer) { }
		public Context BaseContext { get; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW", ActionGetContent = "android.intent.action.GET_CONTENT",
			ActionChooser = "android.intent.action.CHOOSER", CategoryOpenable = "android.intent.category.OPENABLE";
		readonly Dictionary<string, object> extras = new Dictionary<string, object>();
		public Intent(Context context, Type type) { Component = type; }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Type Component { get; }
		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		readonly List<string> categories = new List<string>();
		public Intent AddCategory(string category) { categories.Add(category); return this; }
		internal string MimeType { get; private set; }
		public Intent SetType(string type) { MimeType = type; return this; }
		/// <summary>
		/// The title is dropped in this stub; Android stores it and the target intent as extras of
		/// the chooser intent.
		/// </summary>
		public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser) { Chosen = target };
		public Intent Chosen { get; private set; }
		public Intent PutExtra(string name, object value) { extras[name] = value; return this; }
		public bool HasExtra(string name) => extras.ContainsKey(name);
		/// <summary>
		/// Converts an extra of another type with Convert.ChangeType; Android returns the default
		/// value when the stored type does not match.
		/// </summary>
		T Get<T>(string name, T def) => extras.TryGetValue(name, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T)) : def;
		public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v?.ToString() : null;
		public int GetIntExtra(string name, int def) => Get(name, def);
		public float GetFloatExtra(string name, float def) => Get(name, def);
		public bool GetBooleanExtra(string name, bool def) => Get(name, def);
		public byte[] GetByteArrayExtra(string name) => extras.TryGetValue(name, out var v) ? v as byte[] : null;
		public override string ToString() => Component?.Name ?? (Action + (Data != null ? " " + Data : ""));
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
		public string Name { get; set; }
	}

	public class ComponentName : Java.Lang.Object
	{
		public string ClassName { get; }
	}
}

namespace Android.Content.Res
{
	public enum Access { Streaming = 2 }

	// The app's Assets folder, copied beside the program.
	public class AssetManager : Java.Lang.Object
	{
		public Stream Open(string fileName, Access mode) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
	}

	public class Configuration : Java.Lang.Object
	{
		public Java.Util.Locale Locale { get; set; }
	}

	// The app's res folder (copied beside the program) read by resource name; ids come from the app's Resource class.
	public class Resources : Java.Lang.Object
	{
		public static Resources System { get; internal set; } = new Resources();
		readonly Dictionary<string, Dictionary<string, string>> strings = new Dictionary<string, Dictionary<string, string>>();
		public Configuration Configuration { get; } = new Configuration { Locale = Java.Util.Locale.Default };
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
		/// <summary>
		/// Only the locale is taken in this stub; Android applies the whole configuration and the
		/// metrics.
		/// </summary>
		public void UpdateConfiguration(Configuration config, Android.Util.DisplayMetrics metrics)
		{
			if (config?.Locale != null) Configuration.Locale = config.Locale;
		}
		string Language => Configuration.Locale.Language;

		public string GetString(int id) => GetString(Device.ResourceName(id, "string"));
		public string GetString(int id, params object[] args)
		{
			int next = 0;
			var format = global::System.Text.RegularExpressions.Regex.Replace(GetString(id).Replace("{", "{{").Replace("}", "}}"), @"%(?:(\d+)\$)?[sdf]",
				m => "{" + (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++) + "}");
			return string.Format(format, args);
		}

		// Text of string `name` in the current language, falling back to values/strings.xml.
		public string GetString(string name)
		{
			lock (strings)
				foreach (var dir in new[] { "values-" + Language, "values" })
				{
					if (!strings.TryGetValue(dir, out var table))
					{
						table = new Dictionary<string, string>();
						var file = Path.Combine(Device.ResDir, dir, "strings.xml");
						if (File.Exists(file))
							foreach (var e in XDocument.Load(file).Root.Elements("string"))
								table[(string)e.Attribute("name")] = Unescape(e.Value);
						strings[dir] = table;
					}
					if (table.TryGetValue(name, out var text)) return text;
				}
			throw new NotFoundException("String resource " + name);
		}

		static string Unescape(string s) => global::System.Text.RegularExpressions.Regex.Replace(s.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n").Trim('"'),
			@"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

		public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable(Device.ResourceName(id, "drawable"));
		/// <summary>
		/// The package argument is ignored here; Android looks the name up in that package.
		/// </summary>
		public int GetIdentifier(string name, string type, string package) => Device.ResourceId(type, name);

		public class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message) { }
		}
	}
}
