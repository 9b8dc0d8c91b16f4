// Stand-in for AndroidX.Fragment (Xamarin.AndroidX.Fragment): support fragments, their manager and FragmentActivity, on the framework fragment machinery.
using Android.App;

namespace AndroidX.Fragment.App
{
	/// <summary>
	/// Built on the framework Fragment here, unlike AndroidX, whose Fragment does not derive from
	/// Android.App.Fragment.
	/// </summary>
	public class Fragment : Android.App.Fragment
	{
		public new FragmentActivity Activity => (FragmentActivity)base.Activity;
		public new FragmentManager FragmentManager => (FragmentManager)base.FragmentManager;
	}

	public class FragmentActivity : Activity
	{
		FragmentManager support;
		public FragmentManager SupportFragmentManager => support ??= new FragmentManager(this);

		public override void OnBackPressed()
		{
			if (support != null && support.BackStackEntryCount > 0) support.PopBackStackImmediate();
			else base.OnBackPressed();
		}
	}

	public class FragmentManager : Android.App.FragmentManager
	{
		internal FragmentManager(Activity host) : base(host) { }
		public new FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public new Fragment FindFragmentById(int id) => (Fragment)base.FindFragmentById(id);
	}

	public class FragmentTransaction : Android.App.FragmentTransaction
	{
		internal FragmentTransaction(FragmentManager manager) : base(manager) { }
		public new FragmentTransaction Replace(int containerViewId, Android.App.Fragment fragment) { base.Replace(containerViewId, fragment); return this; }
		public new FragmentTransaction SetTransition(int transit) { base.SetTransition(transit); return this; }
	}
}
