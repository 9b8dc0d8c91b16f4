// Stand-in for AndroidX.AppCompat.App (Xamarin.AndroidX.AppCompat): the AppCompat alert dialog, shown as the framework one.
using Android.Content;

namespace AndroidX.AppCompat.App
{
	public class AlertDialog : Android.App.AlertDialog
	{
		protected internal AlertDialog(Context context) : base(context) { }
	}
}
