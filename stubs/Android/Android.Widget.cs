// Stand-in for Android.Widget of Xamarin.Android: text, buttons, check boxes, images, progress, layouts, lists built through
// their adapters, and toasts. Each widget keeps its state, raises its events when touched and prints itself on the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }
	public enum ToastLength { Short = 0, Long = 1 }

	public class TextView : View
	{
		string text = "";
		InputTypes inputType = InputTypes.ClassText;
		public TextView(Context context) : base(context) { }

		public virtual string Text { get => text; set => text = value ?? ""; }
		public string Hint { get; set; }
		public Color TextColor { get; private set; } = Color.Black;
		public PaintFlags PaintFlags { get; set; }
		public ITransformationMethod TransformationMethod { get; set; }
		public InputTypes InputType
		{
			get => inputType;
			set
			{
				inputType = value;
				TransformationMethod = (value & InputTypes.TextVariationPassword) != 0 ? new PasswordTransformationMethod() : null;
			}
		}

		public void SetText(int resId) => Text = Context.GetString(resId);
		public void SetText(string text, BufferType type) => Text = text;
		/// <summary>
		/// Only the plain text is kept, so any spans are lost; Android keeps them in the TextView.
		/// </summary>
		public void SetText(ISpanned text, BufferType type) => Text = text?.ToString();
		public void SetHint(int resId) => Hint = Context.GetString(resId);
		public void SetTextColor(Color color) => TextColor = color;

		public event EventHandler<EditorActionEventArgs> EditorAction;
		// What a person reads in the field: the text as the transformation shows it (dots for a password).
		protected string Shown => TransformationMethod?.GetTransformation(Text) ?? Text;

		public override void SetAttribute(string name, string value)
		{
			switch (name)
			{
				case "text": Text = value; break;
				case "hint": Hint = value; break;
				case "inputType":
					InputType = value.Contains("assword") ? InputTypes.ClassText | InputTypes.TextVariationPassword
						: value.StartsWith("phone") ? InputTypes.ClassPhone : value.StartsWith("number") ? InputTypes.ClassNumber : InputTypes.ClassText;
					break;
				default: base.SetAttribute(name, value); break;
			}
		}

		public override string Describe() => Line(Quote(Shown));

		public enum BufferType { Spannable = 1, Editable = 2 }

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(ImeAction actionId) { ActionId = actionId; }
			public ImeAction ActionId { get; }
			public bool Handled { get; set; } = true;
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		// A touch puts the cursor in the field.
		public override bool PerformClick()
		{
			if (!Enabled) return false;
			// The touch also focuses the field here; Android's performClick does not request
			// focus.
			RequestFocus();
			base.PerformClick();
			return true;
		}
		public override void TypeText(string text)
		{
			if (!Enabled) throw new InvalidOperationException("EditText is disabled");
			RequestFocus();
			Text = text;
		}
		public override string Describe() => Line(Quote(Shown) + (Text == "" && Hint != null ? " hint " + Quote(Hint) : ""));
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
		// A button takes the touch even when nobody listens.
		public override bool PerformClick()
		{
			// Returns true even with no listener; Android's performClick returns false when no
			// click listener is set.
			if (!Enabled) return false;
			base.PerformClick();
			return true;
		}
	}

	public abstract class CompoundButton : Button
	{
		bool isChecked;
		protected CompoundButton(Context context) : base(context) { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;
		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		// A touch toggles the state, then runs the click handlers.
		public override bool PerformClick()
		{
			if (!Enabled) return false;
			Checked = !Checked;
			return base.PerformClick();
		}

		public override void SetCheckedByUser(bool on)
		{
			if (!Enabled) throw new InvalidOperationException(GetType().Name + " is disabled");
			if (on != Checked) PerformClick();
		}

		public override void SetAttribute(string name, string value)
		{
			if (name == "checked") Checked = value == "true"; else base.SetAttribute(name, value);
		}

		public override string Describe() => Line((Checked ? "[x] " : "[ ] ") + Quote(Text));

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		// Name of the drawable shown.
		public string ImageName { get; private set; }
		public void SetImageResource(int resId) => ImageName = Device.ResourceName(resId, null);
		public void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable) => ImageName = drawable?.ToString();

		public override void SetAttribute(string name, string value)
		{
			if (name == "src") ImageName = value.Substring(value.IndexOf('/') + 1); else base.SetAttribute(name, value);
		}

		public override string Describe() => ImageName != null ? Line("image " + ImageName) : BackgroundName != null ? Line("image " + BackgroundName) : Line(null);
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
		public override bool PerformClick()
		{
			if (!Enabled) return false;
			// Returns true even with no listener, unlike Android's performClick, which returns
			// false when nothing handles the click.
			base.PerformClick();
			return true;
		}
	}

	public class ProgressBar : View
	{
		int progress, max = 100;
		public ProgressBar(Context context) : base(context) { }
		// The plain style is a spinning wheel; the horizontal style shows the progress.
		public bool Indeterminate { get; set; } = true;
		public int Max { get => max; set { max = Math.Max(0, value); Progress = progress; } }
		public int Progress { get => progress; set => progress = Math.Clamp(value, 0, max); }
		public Android.Graphics.Drawables.Drawable ProgressDrawable { get; set; } = new Android.Graphics.Drawables.Drawable("progress_horizontal");

		public override void SetAttribute(string name, string value)
		{
			switch (name)
			{
				case "style": Indeterminate = !value.Contains("Horizontal"); break;
				case "max": Max = int.Parse(value); break;
				case "progress": Progress = int.Parse(value); break;
				default: base.SetAttribute(name, value); break;
			}
		}

		public override string Describe() => Line(Indeterminate ? "busy" : Progress + "/" + Max);
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public Orientation Orientation { get; set; }

		public override void SetAttribute(string name, string value)
		{
			if (name == "orientation") Orientation = value == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
			else base.SetAttribute(name, value);
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(ViewGroup.LayoutParams source) : base(source ?? new ViewGroup.LayoutParams(MatchParent, WrapContent))
			{
				if (source is MarginLayoutParams m) { LeftMargin = m.LeftMargin; TopMargin = m.TopMargin; RightMargin = m.RightMargin; BottomMargin = m.BottomMargin; }
			}
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		// Children are stacked: a later frame holding views covers the ones below it.
		protected internal override IEnumerable<View> Shown
		{
			get
			{
				var all = Children.ToList();
				int top = all.FindLastIndex(v => v is FrameLayout f && f.Visibility == ViewStates.Visible && f.ChildCount > 0);
				return all.Skip(Math.Max(top, 0));
			}
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
	}

	// Adapters: a list asks them how many rows there are and for each row's view.
	public interface IAdapter
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter { }

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		internal readonly List<ListView> Lists = new List<ListView>();
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public void NotifyDataSetChanged() { foreach (var list in Lists.ToList()) list.Rebuild(); }
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	// Rows of plain text, one TextView per item.
	public class ArrayAdapter<T> : BaseAdapter<T>
	{
		readonly Context context;
		readonly List<T> items;
		/// <summary>
		/// The resource id is ignored: each row is a new TextView with the Text1 id rather than a
		/// view inflated from that layout, as Android does.
		/// </summary>
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { this.context = context; items = objects.ToList(); }
		public override T this[int position] => items[position];
		public override int Count => items.Count;
		public override long GetItemId(int position) => position;
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var row = convertView as TextView ?? new TextView(context) { Id = Android.Resource.Id.Text1 };
			row.Text = items[position]?.ToString();
			return row;
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		public event EventHandler<ItemClickEventArgs> ItemClick;

		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null) return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	public abstract class AdapterView<T> : AdapterView where T : IAdapter
	{
		protected AdapterView(Context context) : base(context) { }
		public abstract T Adapter { get; set; }
	}

	// Shows one child view per adapter row, built by the adapter's GetView and rebuilt when the adapter's data change.
	public class ListView : AdapterView<IListAdapter>
	{
		IListAdapter adapter;
		public ListView(Context context) : base(context) { }

		public override IListAdapter Adapter
		{
			get => adapter;
			set
			{
				(adapter as BaseAdapter)?.Lists.Remove(this);
				adapter = value;
				(adapter as BaseAdapter)?.Lists.Add(this);
				Rebuild();
			}
		}

		internal void Rebuild()
		{
			// A view is built for every row of the adapter, not only the rows on the screen as
			// Android's ListView does; existing children are passed back to the adapter to reuse.
			if (!Device.IsUiThread) { Device.Post(Rebuild); return; }
			var old = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
			RemoveAllViews();
			for (int i = 0; adapter != null && i < adapter.Count; i++)
				AddView(adapter.GetView(i, i < old.Count ? old[i] : null, this));
		}

		protected internal override bool NumbersRows => true;
		public override string Describe() => Line(ChildCount == 0 ? "no rows" : null);

		// A touch on row N: the row's own click handler if it has one, otherwise the list's ItemClick.
		public override void ClickRow(int position, bool longPress)
		{
			var row = GetChildAt(position) ?? throw new ArgumentOutOfRangeException(nameof(position), "no row " + position);
			if (longPress) row.PerformLongClick();
			else if (!row.PerformClick()) PerformItemClick(row, position, adapter.GetItemId(position));
		}
	}

	public class Toast : Java.Lang.Object
	{
		Toast(string text, ToastLength duration) { Text = text; Duration = duration; }
		public string Text { get; }
		public ToastLength Duration { get; }
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
		public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId), duration);
		public void Show() => Device.Toast(Text);
	}
}
