// Stand-in for Android.Views of Xamarin.Android: View and ViewGroup keeping their state, LayoutInflater reading the app's layout XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	[Flags] public enum GravityFlags { Start = 8388611 }
	[Flags] public enum WindowManagerFlags { KeepScreenOn = 128 }
	public enum SoftInput { AdjustNothing = 48 }

	// An activity's window: the flags the app sets on it.
	public class Window : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; private set; }
		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
	}

	public partial class View : Java.Lang.Object
	{
		public const int NoId = -1;
		IOnClickListener clickListener;
		IOnLongClickListener longClickListener;

		public View(Context context) { Context = context; }
		public Context Context { get; }
		public virtual int Id { get; set; } = NoId;
		public virtual ViewStates Visibility { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public virtual bool Selected { get; set; }
		public object Tag { get; set; }
		public ViewGroup Parent { get; internal set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		// Name of the drawable or color painted behind the view, as set by the code or the layout.
		public string BackgroundName { get; protected set; }
		/// <summary>
		/// Each call returns a new Binder, even when the view is in no window; Android returns the
		/// token of the window the view is attached to, or null when it is not attached.
		/// </summary>
		public Android.OS.IBinder WindowToken => new Android.OS.Binder();

		public event EventHandler Click;
		public void SetOnClickListener(IOnClickListener listener) => clickListener = listener;
		public void SetOnLongClickListener(IOnLongClickListener listener) => longClickListener = listener;
		public bool HasOnClickListeners => Click != null || clickListener != null;

		public virtual bool PerformClick()
		{
			// Returns false and calls nothing when Enabled is false; Android's performClick runs
			// the click listener even on a disabled view.
			if (!Enabled) return false;
			Click?.Invoke(this, EventArgs.Empty);
			clickListener?.OnClick(this);
			return Click != null || clickListener != null;
		}

		public virtual bool PerformLongClick() => Enabled && longClickListener != null && longClickListener.OnLongClick(this);

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public View FindViewById(int id) => id == NoId ? null : Find(v => v.Id == id);
		public View Find(Func<View, bool> match) => match(this) ? this : (this as ViewGroup)?.Children.Select(c => c.Find(match)).FirstOrDefault(v => v != null);

		public bool Post(Action action) { Device.Post(action); return true; }
		/// <summary>
		/// Always takes focus and returns true; Android's requestFocus returns false for a view
		/// that is not focusable.
		/// </summary>
		public bool RequestFocus() { Device.Focused = this; return true; }

		public void SetBackgroundResource(int resId) => BackgroundName = Device.ResourceName(resId, null);
		public void SetBackgroundColor(Android.Graphics.Color color) => BackgroundName = color.ToString();
		public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable) => BackgroundName = drawable?.ToString();

		public void StartAnimation(Animations.Animation animation) => animation.Run();

		// Called by the inflater for each attribute of the view's XML element (name without prefix, @string values already resolved).
		public virtual void SetAttribute(string name, string value)
		{
			switch (name)
			{
				case "id": Id = Device.ResourceId(value); break;
				case "visibility": Visibility = value == "gone" ? ViewStates.Gone : value == "invisible" ? ViewStates.Invisible : ViewStates.Visible; break;
				case "enabled": Enabled = value != "false"; break;
				case "tag": Tag = value; break;
				case "background": BackgroundName = value.Substring(value.IndexOf('/') + 1); break;
			}
		}

		// Called by the inflater once the element and its children are built.
		protected internal virtual void OnFinishInflate() { }

		// One line of the screen for this view, or null to print only its children.
		public virtual string Describe() => Line(null);

		protected string Line(string state)
		{
			var name = Device.IdName(Id);
			if (name == null && state == null) return null;
			return GetType().Name + (name != null ? "#" + name : "") + (state != null ? " " + state : "") + (Enabled ? "" : " (disabled)");
		}

		protected static string Quote(string text) => text == null ? "\"\"" : "\"" + text.Replace("\n", "\\n") + "\"";

		// Touch commands; a widget that can take them overrides these.
		public virtual void TypeText(string text) => throw new InvalidOperationException(GetType().Name + " takes no text");
		public virtual void SetCheckedByUser(bool on) => throw new InvalidOperationException(GetType().Name + " cannot be checked");
		public virtual void ClickRow(int position, bool longPress) => throw new InvalidOperationException(GetType().Name + " has no rows");
		public virtual bool SelectTab(int index) => false;
		public virtual bool SelectMenuItem(int itemId) => false;

		internal virtual void Print(StringBuilder screen, int depth, string prefix)
		{
			if (Visibility != ViewStates.Visible) return;
			var line = Describe();
			if (line != null || prefix != null)
				screen.Append(' ', depth * 2).Append(prefix).AppendLine(line ?? "");
			if (this is ViewGroup group)
			{
				int d = line != null || prefix != null ? depth + 1 : depth;
				for (int i = group.ChildCount - group.Shown.Count(); i < group.ChildCount; i++)
					group.GetChildAt(i).Print(screen, d, group.NumbersRows ? "[" + i + "] " : null);
			}
		}

		public interface IOnClickListener { void OnClick(View v); }
		public interface IOnLongClickListener { bool OnLongClick(View v); }
	}

	public class ViewGroup : View
	{
		readonly List<View> children = new List<View>();
		public ViewGroup(Context context) : base(context) { }
		internal IEnumerable<View> Children => children;
		// The children a person sees: all, unless a later one covers the earlier ones.
		protected internal virtual IEnumerable<View> Shown => children;
		public int ChildCount => children.Count;
		// An empty layout shows nothing.
		public override string Describe() => children.Count == 0 ? null : base.Describe();
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		// Lists number their rows on the screen so that `row ID N` can name them.
		protected internal virtual bool NumbersRows => false;

		/// <summary>
		/// A child that already has a parent is moved here from its old parent; Android throws
		/// IllegalStateException in that case.
		/// </summary>
		public virtual void AddView(View child) => AddView(child, -1);
		public virtual void AddView(View child, int index)
		{
			child.Parent?.RemoveView(child);
			if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
			child.Parent = this;
		}
		public virtual void RemoveView(View child)
		{
			if (children.Remove(child)) child.Parent = null;
		}
		public virtual void RemoveAllViews()
		{
			foreach (var c in children) c.Parent = null;
			children.Clear();
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(LayoutParams source) : base(source) { }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static readonly Dictionary<string, List<Type>> viewTypes = typeof(View).Assembly.GetTypes()
			.Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.ToList());
		readonly Context context;
		LayoutInflater(Context context) { this.context = context; }
		public Context Context => context;
		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var name = Device.ResourceName(resource, "layout");
			var dir = Path.Combine(Device.ResDir, "layout");
			var file = Path.Combine(dir, name + ".xml");
			if (!File.Exists(file)) file = Path.Combine(dir, name.ToLowerInvariant() + ".xml");
			var xml = XDocument.Load(file).Root;
			if (xml.Name.LocalName == "merge")
			{
				foreach (var e in xml.Elements()) root.AddView(Build(e));
				return root;
			}
			var view = Build(xml);
			if (root != null && attachToRoot) { root.AddView(view); return root; }
			return view;
		}

		View Build(XElement e)
		{
			if (e.Name.LocalName == "include")
			{
				var included = Inflate(Device.ResourceId((string)e.Attribute("layout")), null, false);
				var id = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "id");
				if (id != null) included.Id = Device.ResourceId(id.Value);
				return included;
			}
			var view = (View)Activator.CreateInstance(ViewType(e.Name.LocalName), context);
			foreach (var a in e.Attributes().Where(a => a.Name.Namespace != XNamespace.Xmlns && a.Name.Namespace != XNamespace.None || a.Name.LocalName == "style"))
			{
				var value = a.Value;
				if (value.StartsWith("@string/")) value = context.Resources.GetString(value.Substring(8));
				// The sizes in the layout are skipped, so an inflated view keeps the default
				// MatchParent by WrapContent parameters; Android reads layout_width and
				// layout_height into the view's LayoutParams.
				if (a.Name.LocalName == "layout_width" || a.Name.LocalName == "layout_height") continue;
				view.SetAttribute(a.Name.LocalName, value);
			}
			foreach (var c in e.Elements())
				((ViewGroup)view).AddView(Build(c));
			view.OnFinishInflate();
			return view;
		}

		// The stand-in class named by an element: "TextView", "androidx.recyclerview.widget.RecyclerView", ...
		static Type ViewType(string element)
		{
			var dot = element.LastIndexOf('.');
			var simple = element.Substring(dot + 1);
			if (simple == "View") return typeof(View);
			if (!viewTypes.TryGetValue(simple, out var types)) throw new InvalidOperationException("No view class for <" + element + ">");
			if (types.Count == 1) return types[0];
			string Key(string ns) => ns.ToLowerInvariant().Replace("com.", "").Replace(".", "");
			var wanted = dot < 0 ? "androidwidget" : Key(element.Substring(0, dot));
			return types.FirstOrDefault(t => Key(t.Namespace) == wanted) ?? types[0];
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction { Done = 6 }
	public enum HideSoftInputFlags { None = 0 }

	public class InputMethodManager : Java.Lang.Object
	{
		/// <summary>
		/// Clears the focused view and always returns true; Android only hides the keyboard and
		/// leaves focus on the view.
		/// </summary>
		public bool HideSoftInputFromWindow(Android.OS.IBinder token, HideSoftInputFlags flags) { Device.Focused = null; return true; }
	}
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object
	{
		public event EventHandler<AnimationEndEventArgs> AnimationEnd;
		public long Duration { get; set; }
		// The device shows no motion: an animation ends on the next turn of the UI thread.
		internal void Run() => Device.Post(() => AnimationEnd?.Invoke(this, new AnimationEndEventArgs()));
		public class AnimationEndEventArgs : EventArgs { }
	}

	public class AlphaAnimation : Animation
	{
		/// <summary>
		/// Both alpha values are ignored and the view's look never changes, unlike Android's
		/// AlphaAnimation, which fades the view.
		/// </summary>
		public AlphaAnimation(float fromAlpha, float toAlpha) { }
	}
}
