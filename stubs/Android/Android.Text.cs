// Stand-in for Android.Text of Xamarin.Android: input types, Html.FromHtml to plain text, password transformations.
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
	[System.Flags]
	public enum InputTypes { ClassText = 1, ClassNumber = 2, ClassPhone = 3, TextVariationPassword = 0x80 }

	public interface ISpanned { }

	// Text taken from HTML: tags dropped, line breaks kept, entities decoded.
	public class SpannedString : Java.Lang.Object, ISpanned
	{
		readonly string text;
		public SpannedString(string text) { this.text = text; }
		public override string ToString() => text;
	}

	public static class Html
	{
		public static ISpanned FromHtml(string source)
		{
			var s = Regex.Replace(source ?? "", @"\s+", " ");
			s = Regex.Replace(s, @"<br\s*/?>|</?p\b[^>]*>|</div>|</li>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<[^>]*>", "");
			return new SpannedString(WebUtility.HtmlDecode(Regex.Replace(s, " *\n *", "\n")).Trim());
		}
	}
}

namespace Android.Text.Method
{
	// How a TextView shows its text on the screen.
	public interface ITransformationMethod { string GetTransformation(string source); }

	public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		public string GetTransformation(string source) => new string('•', source.Length);
	}

	public class HideReturnsTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		public string GetTransformation(string source) => source.Replace("\r", "");
	}
}

namespace Android.Text.Format
{
	static class Namespace { }
}
