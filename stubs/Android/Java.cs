// Stand-in for the Java.* and Javax.* bindings the app names (not Java.Lang): files, locales, zip reading, and the
// namespaces the app imports.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public string Path { get; }
		public bool Mkdirs()
		{
			if (Directory.Exists(Path)) return false;
			Directory.CreateDirectory(Path);
			return true;
		}
	}
}

namespace Java.Util
{
	public class Locale : Java.Lang.Object
	{
		public enum Category { Display }

		static readonly Dictionary<Category, Locale> byCategory = new Dictionary<Category, Locale>();
		public Locale(string language) { Language = language.ToLowerInvariant(); }
		public string Language { get; }

		// The phone's language (ANDROID_LOCALE).
		public static Locale Default => new Locale(Android.DeviceSettings.Locale.Split('-', '_')[0]);
		public static void SetDefault(Category category, Locale locale) { lock (byCategory) byCategory[category] = locale; }
		public override string ToString() => Language;
	}
}

namespace Java.Util.Zip
{
	public class ZipEntry : Java.Lang.Object
	{
		internal ZipEntry(ZipArchiveEntry entry) { Entry = entry; }
		internal ZipArchiveEntry Entry { get; }
		public string Name => Entry.FullName;
		public bool IsDirectory => Entry.FullName.EndsWith("/");
	}

	// Reads a zip stream entry by entry: NextEntry moves on, Read gives the current entry's bytes (-1 at its end).
	public class ZipInputStream : Java.Lang.Object
	{
		readonly ZipArchive archive;
		readonly IEnumerator<ZipArchiveEntry> entries;
		Stream current;

		public ZipInputStream(Stream input)
		{
			archive = new ZipArchive(input, ZipArchiveMode.Read);
			entries = archive.Entries.GetEnumerator();
		}

		public ZipEntry NextEntry
		{
			get
			{
				current?.Dispose();
				current = null;
				if (!entries.MoveNext()) return null;
				if (!entries.Current.FullName.EndsWith("/")) current = entries.Current.Open();
				return new ZipEntry(entries.Current);
			}
		}

		public int Read(byte[] buffer)
		{
			int n = current == null ? 0 : current.Read(buffer, 0, buffer.Length);
			return n == 0 ? -1 : n;
		}

		protected override void Dispose(bool disposing)
		{
			current?.Dispose();
			archive.Dispose();
		}
	}
}

namespace Java.Util.Jar
{
	// The main attributes of a jar manifest, name to value.
	public class Attributes : Dictionary<string, string> { }
}

// Namespaces the app imports without using a member of them.
namespace Java.Net { static class Namespace { } }
namespace Java.Interop { static class Namespace { } }
namespace Java.Security { static class Namespace { } }
namespace Javax.Crypto { static class Namespace { } }
namespace Javax.Crypto.Spec { static class Namespace { } }
