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
		public enum Category { Display, Format }

		static readonly Dictionary<Category, Locale> byCategory = new Dictionary<Category, Locale>();
		public Locale(string language) { Language = language.ToLowerInvariant(); }
		public string Language { get; }

		// The phone's language (ANDROID_LOCALE).
		public static Locale Default => new Locale(Android.DeviceSettings.Locale.Split('-', '_')[0]);
		public static Locale GetDefault(Category category) { lock (byCategory) return byCategory.TryGetValue(category, out var l) ? l : Default; }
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

namespace Java.Net
{
	public static class URLEncoder
	{
		public static string Encode(string s, string enc) => System.Net.WebUtility.UrlEncode(s);
	}
}

namespace Java.Interop
{
	public static class JavaObjectExtensions
	{
		public static T JavaCast<T>(this Java.Lang.Object instance) where T : class => instance as T;
	}
}

namespace Java.Security
{
	public class MessageDigest : Java.Lang.Object
	{
		readonly System.Security.Cryptography.HashAlgorithmName name;
		MessageDigest(string algorithm) { name = new System.Security.Cryptography.HashAlgorithmName(algorithm.Replace("-", "").ToUpperInvariant()); }
		public static MessageDigest GetInstance(string algorithm) => new MessageDigest(algorithm);
		public byte[] Digest(byte[] input) => System.Security.Cryptography.CryptographicOperations.HashData(name, input);
	}
}

namespace Javax.Crypto.Spec
{
	public class SecretKeySpec : Java.Lang.Object
	{
		public SecretKeySpec(byte[] key, string algorithm) { Key = (byte[])key.Clone(); Algorithm = algorithm; }
		public byte[] Key { get; }
		public string Algorithm { get; }
	}
}

namespace Javax.Crypto
{
	// HMAC over a SecretKeySpec ("HmacSHA256", ...).
	public class Mac : Java.Lang.Object
	{
		readonly string algorithm;
		byte[] key;
		Mac(string algorithm) { this.algorithm = algorithm; }
		public static Mac GetInstance(string algorithm) => new Mac(algorithm);
		public void Init(Spec.SecretKeySpec key) => this.key = key.Key;
		public byte[] DoFinal(byte[] input) => System.Security.Cryptography.CryptographicOperations.HmacData(
			new System.Security.Cryptography.HashAlgorithmName(algorithm.Substring(4).ToUpperInvariant()), key, input);
	}
}
