// Stand-in for the BottomBar library (BottomNavigationBar): a row of tabs read from a menu resource, placed under the view it
// is attached to; selecting a tab (command `tab N`) tells the listener; badges carry counts.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using BottomNavigationBar.Listeners;

namespace BottomNavigationBar
{
	public class BottomBar : FrameLayout
	{
		IMenu items;
		int current;
		IOnMenuTabClickListener listener;
		readonly Dictionary<int, BottomBarBadge> badges = new Dictionary<int, BottomBarBadge>();
		public BottomBar(Context context) : base(context) { }

		// Puts a new bar right under `view` in its parent.
		public static BottomBar Attach(View view, Bundle savedInstanceState)
		{
			// savedInstanceState is not read, so a selected tab saved earlier is not restored, as
			// the library restores it.
			var bar = new BottomBar(view.Context);
			var parent = view.Parent;
			if (parent == null) ((ViewGroup)view).AddView(bar);
			else
			{
				int at = 0;
				while (parent.GetChildAt(at) != view) at++;
				parent.AddView(bar, at + 1);
			}
			return bar;
		}

		// Look of the bar, kept as set.
		public bool TabletMode { get; private set; } = true;
		public bool DarkTheme { get; private set; }
		public bool FixedMode { get; private set; }
		public string ActiveTabColor { get; private set; }
		public int TextAppearance { get; private set; }
		public float Elevation { get; set; }
		public void NoTabletGoodness() => TabletMode = false;
		public void UseDarkThemeWithAlpha(bool darkThemeMagic) => DarkTheme = true;
		public void UseFixedMode() => FixedMode = true;
		public void SetActiveTabColor(string color) => ActiveTabColor = color;
		public void SetTextAppearance(int resId) => TextAppearance = resId;

		public void SetItems(int menuRes) { items = new Menu(Context, menuRes); current = 0; }


		// The listener hears at once which tab is selected.
		public void SetOnMenuTabClickListener(IOnMenuTabClickListener listener)
		{
			this.listener = listener;
			if (items != null && items.Size() > 0) listener?.OnMenuTabSelected(items.GetItem(current).ItemId);
		}

		public void SelectTabAtPosition(int position, bool animate)
		{
			if (items == null || position < 0 || position >= items.Size()) throw new System.ArgumentOutOfRangeException(nameof(position));
			int previous = current;
			current = position;
			if (badges.TryGetValue(position, out var selected)) selected.Hide(animate);
			if (previous != position && badges.TryGetValue(previous, out var left) && left.AutoShowAfterUnSelection) left.Show(animate);
			var id = items.GetItem(position).ItemId;
			if (previous == position) listener?.OnMenuTabReSelected(id); else listener?.OnMenuTabSelected(id);
		}

		public BottomBarBadge MakeBadgeForTabAt(int tabPosition, string backgroundColor, int initialCount)
		{
			var badge = new BottomBarBadge(backgroundColor) { Count = initialCount };
			if (initialCount > 0) badge.Show(false);
			return badges[tabPosition] = badge;
		}

		public override bool SelectTab(int index)
		{
			if (items == null || index < 0 || index >= items.Size()) return false;
			SelectTabAtPosition(index, true);
			return true;
		}

		public override string Describe() => Line("tabs: " + string.Join(" | ", Enumerable.Range(0, items?.Size() ?? 0).Select(i =>
			(i == current ? "[" + items.GetItem(i).Title + "]" : items.GetItem(i).Title)
			+ (badges.TryGetValue(i, out var b) && b.IsVisible ? " (" + b.Count + ")" : ""))));
	}

	public class BottomBarBadge : Java.Lang.Object
	{
		public BottomBarBadge(string backgroundColor) { BackgroundColor = backgroundColor; }
		public string BackgroundColor { get; }
		public int Count { get; set; }
		public bool IsVisible { get; private set; }
		public bool AutoShowAfterUnSelection { get; set; }
		/// <summary>
		/// The animate argument is ignored: the badge only flips IsVisible, where the library
		/// animates it in and out.
		/// </summary>
		public void Show(bool animate) => IsVisible = true;
		public void Hide(bool animate) => IsVisible = false;
	}
}

namespace BottomNavigationBar.Listeners
{
	public interface IOnMenuTabClickListener
	{
		void OnMenuTabSelected(int menuItemId);
		void OnMenuTabReSelected(int menuItemId);
	}
}
