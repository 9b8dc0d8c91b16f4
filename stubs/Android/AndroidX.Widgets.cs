// Stand-in for AndroidX widgets: SwipeRefreshLayout (a tap on it is the pull-down gesture), DrawerLayout (side drawer shown
// when opened) and AppCompat's SwitchCompat.
using System;
using Android.Content;
using Android.Views;

namespace AndroidX.SwipeRefreshLayout.Widget
{
	public class SwipeRefreshLayout : ViewGroup
	{
		public SwipeRefreshLayout(Context context) : base(context) { }
		public event EventHandler Refresh;
		public bool Refreshing { get; set; }

		// The person pulls the list down: the spinner shows and the listener is asked to refresh.
		public override bool PerformClick()
		{
			if (!Enabled || Refreshing) return false;
			Refreshing = true;
			Refresh?.Invoke(this, EventArgs.Empty);
			return true;
		}

		public override string Describe() => Line(Refreshing ? "refreshing" : null);
	}
}

namespace AndroidX.DrawerLayout.Widget
{
	// The first child is the content; the children after it are drawers, hidden until opened.
	public class DrawerLayout : ViewGroup
	{
		public DrawerLayout(Context context) : base(context) { }
		public event EventHandler DrawerOpened;
		public bool IsOpen { get; private set; }

		protected internal override void OnFinishInflate() => ShowDrawers(false);

		void ShowDrawers(bool show)
		{
			for (int i = 1; i < ChildCount; i++) GetChildAt(i).Visibility = show ? ViewStates.Visible : ViewStates.Gone;
		}

		public void OpenDrawer(int gravity)
		{
			if (IsOpen) return;
			IsOpen = true;
			ShowDrawers(true);
			DrawerOpened?.Invoke(this, EventArgs.Empty);
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	public class SwitchCompat : Android.Widget.CompoundButton
	{
		public SwitchCompat(Context context) : base(context) { }
	}
}

namespace AndroidX.Core.View
{
	static class Namespace { }
}
