// Stand-in for Plugin.CurrentActivity: holds the activity the app last told it about.
namespace Plugin.CurrentActivity
{
	public interface ICurrentActivity
	{
		Android.App.Activity Activity { get; set; }
	}

	public class CrossCurrentActivity : ICurrentActivity
	{
		public static ICurrentActivity Current { get; } = new CrossCurrentActivity();
		public Android.App.Activity Activity { get; set; }
	}
}
