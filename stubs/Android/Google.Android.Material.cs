// Stand-in for Google.Android.Material (and the menus it shows): NavigationView with its menu resource and header layout,
// MaterialAlertDialogBuilder, BottomNavigationView; menus read from the app's res/menu XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Views
{
	/// <summary>
	/// Builds menus from the app's res/menu XML files, and lets a NavigationView load one from its
	/// menu attribute, inflate its header layout and raise NavigationItemSelected for a known item
	/// while enabled.
	/// </summary>
	public interface IMenuItem
	{
		int ItemId { get; }
		string Title { get; }
	}

	public interface IMenu
	{
		int Size();
		IMenuItem GetItem(int index);
		IMenuItem FindItem(int id);
		void RemoveItem(int id);
	}

	// A menu resource (res/menu/NAME.xml): its <item> elements with their id and title, in order.
	public class Menu : Java.Lang.Object, IMenu
	{
		readonly List<IMenuItem> items = new List<IMenuItem>();

		public Menu(Context context, int menuRes)
		{
			var file = Path.Combine(Device.ResDir, "menu", Device.ResourceName(menuRes, "menu") + ".xml");
			string Attr(XElement e, string name) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
			// Descendants flattens nested submenus into one list, so Size and GetItem count their
			// items too, unlike Android, where a menu holds only its top-level items.
			foreach (var e in XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "item"))
			{
				var title = Attr(e, "title") ?? "";
				if (title.StartsWith("@string/")) title = context.Resources.GetString(title.Substring(8));
				items.Add(new Item(Device.ResourceId(Attr(e, "id")), title));
			}
		}

		public int Size() => items.Count;
		public IMenuItem GetItem(int index) => items[index];
		public IMenuItem FindItem(int id) => items.FirstOrDefault(i => i.ItemId == id);
		public void RemoveItem(int id) => items.RemoveAll(i => i.ItemId == id);
		public override string ToString() => string.Join(" | ", items.Select(i => i.Title));

		class Item : Java.Lang.Object, IMenuItem
		{
			public Item(int id, string title) { ItemId = id; Title = title; }
			public int ItemId { get; }
			public string Title { get; }
		}
	}
}

namespace Google.Android.Material.Navigation
{
	// A drawer's menu (attribute app:menu) under its header (app:headerLayout); `menu ID` selects an item.
	public class NavigationView : FrameLayout
	{
		public NavigationView(Context context) : base(context) { }
		public IMenu Menu { get; private set; }
		public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

		public override void SetAttribute(string name, string value)
		{
			if (name == "menu") Menu = new global::Android.Views.Menu(Context, Device.ResourceId(value));
			else if (name == "headerLayout") LayoutInflater.From(Context).Inflate(Device.ResourceId(value), this, true);
			else base.SetAttribute(name, value);
		}

		public override bool SelectMenuItem(int itemId)
		{
			var item = Menu?.FindItem(itemId);
			if (item == null || !Enabled) return false;
			NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(true, item));
			return true;
		}

		public override string Describe() => Line("menu: " + Menu);

		public class NavigationItemSelectedEventArgs : EventArgs
		{
			public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
			public bool Handled { get; set; }
			public IMenuItem MenuItem { get; }
		}
	}
}

namespace Google.Android.Material.BottomNavigation
{
	static class Namespace { }
}

namespace Google.Android.Material.Dialog
{
	static class Namespace { }
}
