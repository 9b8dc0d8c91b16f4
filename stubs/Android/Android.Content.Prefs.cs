// Stand-in for Android SharedPreferences: named key/value sets kept, as on Android, in shared_prefs/NAME.xml under the
// app's data folder (Environment.SpecialFolder.Personal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	public interface ISharedPreferences : IDisposable
	{
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor : IDisposable
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor Remove(string key);
		bool Commit();
		void Apply();
	}

	public class FilePreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, FilePreferences> open = new Dictionary<string, FilePreferences>();
		readonly string path;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		FilePreferences(string path)
		{
			this.path = path;
			if (File.Exists(path))
				foreach (var e in XDocument.Load(path).Root.Elements())
					values[(string)e.Attribute("name")] = e.Name == "boolean" ? (object)bool.Parse((string)e.Attribute("value")) : e.Value;
		}

		// One instance per file, as Context.GetSharedPreferences gives the same object for the same name.
		public static ISharedPreferences Open(string name)
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "shared_prefs", name + ".xml");
			lock (open)
			{
				if (!open.TryGetValue(path, out var prefs))
					open[path] = prefs = new FilePreferences(path);
				return prefs;
			}
		}

		/// <summary>
		/// A stored value of another type gives defValue here, while Android throws
		/// ClassCastException.
		/// </summary>
		T Get<T>(string key, T defValue) { lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : defValue; }
		public string GetString(string key, string defValue) => Get(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Write(Dictionary<string, object> changes)
		{
			lock (values)
			{
				foreach (var c in changes)
					if (c.Value == null) values.Remove(c.Key); else values[c.Key] = c.Value;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				new XDocument(new XElement("map", values.Select(v => v.Value is bool b
					? new XElement("boolean", new XAttribute("name", v.Key), new XAttribute("value", b ? "true" : "false"))
					: new XElement("string", new XAttribute("name", v.Key), v.Value)))).Save(path);
			}
		}

		class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly FilePreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			public Editor(FilePreferences prefs) { this.prefs = prefs; }
			public ISharedPreferencesEditor PutString(string key, string value) { changes[key] = value; return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) { changes[key] = value; return this; }
			public ISharedPreferencesEditor Remove(string key) { changes[key] = null; return this; }
			/// <summary>
			/// Returns true or throws: a failed save comes out as an exception, while Android's
			/// Commit returns false.
			/// </summary>
			public bool Commit() { prefs.Write(changes); changes.Clear(); return true; }
			/// <summary>
			/// The file is written before this returns, while on Android Apply updates memory at
			/// once and writes the file in the background.
			/// </summary>
			public void Apply() => Commit();
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static Content.ISharedPreferences GetDefaultSharedPreferences(Content.Context context) =>
			Content.FilePreferences.Open(context.PackageName + "_preferences");
	}
}
