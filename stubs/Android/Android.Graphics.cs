// Stand-in for Android.Graphics of Xamarin.Android: Color, Paint flags, PorterDuff modes, Bitmap and drawables named by resource.
namespace Android.Graphics
{
	public struct Color
	{
		readonly uint argb;
		public Color(int argb) { this.argb = (uint)argb; }
		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color Green => new Color(unchecked((int)0xFF00FF00));
		public static Color Orange => new Color(unchecked((int)0xFFFFA500));
		public static Color Transparent => new Color(0);
		public static Color Argb(int a, int r, int g, int b) => new Color((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255));
		public static Color Rgb(int r, int g, int b) => Argb(255, r, g, b);
		public int ToArgb() => (int)argb;
		public static implicit operator int(Color c) => c.ToArgb();
		public override string ToString() => A == 255 ? $"#{R:X2}{G:X2}{B:X2}" : $"#{A:X2}{R:X2}{G:X2}{B:X2}";
	}

	[System.Flags]
	public enum PaintFlags { UnderlineText = 8 }

	public class Paint : Java.Lang.Object
	{
		public Color Color { get; set; }
		public PaintFlags Flags { get; set; }
	}

	public class PorterDuff : Java.Lang.Object
	{
		public enum Mode { Multiply }
	}

	// Only passed around (the favicon of a page); the device draws nothing.
	public sealed class Bitmap : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
	// A drawable resource, known by its name; keeps the colour filter put on it.
	public class Drawable : Java.Lang.Object
	{
		readonly string name;
		public Drawable(string name) { this.name = name; }
		public string ColorFilter { get; private set; }
		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color + " " + mode;
		public override string ToString() => name;
	}
}
