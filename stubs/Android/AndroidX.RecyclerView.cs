// Stand-in for AndroidX.RecyclerView.Widget: RecyclerView shows one row per adapter item, each row made by the adapter's
// OnCreateViewHolder and filled by OnBindViewHolder, and rebuilt when the adapter reports a change; ItemTouchHelper for drags.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
	public class RecyclerView : ViewGroup
	{
		Adapter adapter;
		LayoutManager layout;
		readonly List<ViewHolder> holders = new List<ViewHolder>();
		public RecyclerView(Context context) : base(context) { }

		public void SetAdapter(Adapter adapter)
		{
			this.adapter?.Views.Remove(this);
			this.adapter = adapter;
			adapter?.Views.Add(this);
			holders.Clear();
			Refresh();
		}

		public Adapter GetAdapter() => adapter;

		// Rows are laid out (and so exist) once the list has both an adapter and a layout manager.
		public void SetLayoutManager(LayoutManager layout) { this.layout = layout; Refresh(); }

		internal void Refresh()
		{
			if (!Device.IsUiThread) { Device.Post(Refresh); return; }
			RemoveAllViews();
			int count = adapter != null && layout != null ? adapter.ItemCount : 0;
			for (int i = 0; i < count; i++)
			{
				if (i == holders.Count) holders.Add(adapter.OnCreateViewHolder(this, 0));
				holders[i].AdapterPosition = i;
				adapter.OnBindViewHolder(holders[i], i);
				AddView(holders[i].ItemView);
			}
			foreach (var gone in holders.Skip(count)) gone.AdapterPosition = NoPosition;
			if (holders.Count > count) holders.RemoveRange(count, holders.Count - count);
		}

		protected internal override bool NumbersRows => true;
		public override string Describe() => Line(ChildCount == 0 ? "no rows" : null);

		public override void ClickRow(int position, bool longPress)
		{
			var row = GetChildAt(position) ?? throw new ArgumentOutOfRangeException(nameof(position), "no row " + position);
			if (longPress) row.PerformLongClick(); else row.PerformClick();
		}

		public const int NoPosition = -1;

		public abstract class Adapter : Java.Lang.Object
		{
			internal readonly List<RecyclerView> Views = new List<RecyclerView>();
			readonly List<AdapterDataObserver> observers = new List<AdapterDataObserver>();
			public abstract int ItemCount { get; }
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public abstract void OnBindViewHolder(ViewHolder holder, int position);

			public void RegisterAdapterDataObserver(AdapterDataObserver observer) => observers.Add(observer);
			public void NotifyDataSetChanged()
			{
				foreach (var o in observers.ToList()) o.OnChanged();
				Rebind();
			}
			public void NotifyItemChanged(int position) => Rebind();
			public void NotifyItemRemoved(int position) => Rebind();
			public void NotifyItemMoved(int fromPosition, int toPosition) => Rebind();
			void Rebind() { foreach (var v in Views.ToList()) v.Refresh(); }
		}

		public abstract class AdapterDataObserver : Java.Lang.Object
		{
			public virtual void OnChanged() { }
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			protected ViewHolder(View itemView) { ItemView = itemView; }
			public View ItemView { get; }
			public int AdapterPosition { get; internal set; } = NoPosition;
			public int ItemViewType => 0;
		}

		public abstract class LayoutManager : Java.Lang.Object { }
	}

	// Rows one under the other.
	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public LinearLayoutManager(Context context) { }
	}

	// Lets a person drag rows of the list it is attached to, as its callback allows.
	public class ItemTouchHelper : Java.Lang.Object
	{
		public const int Up = 1, Down = 2;
		readonly Callback callback;
		RecyclerView list;
		public ItemTouchHelper(Callback callback) { this.callback = callback; }

		public void AttachToRecyclerView(RecyclerView recyclerView) { list = recyclerView; Dragged = null; }

		// The row now being dragged, or null.
		public RecyclerView.ViewHolder Dragged { get; private set; }

		public void StartDrag(RecyclerView.ViewHolder viewHolder)
		{
			if (list != null && (callback.GetMovementFlags(list, viewHolder) >> 16 & 255) != 0) Dragged = viewHolder;
		}

		public abstract class Callback : Java.Lang.Object
		{
			public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
			public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
			public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
			// Drag directions in the third byte, swipe directions in the second.
			public static int MakeMovementFlags(int dragFlags, int swipeFlags) => (dragFlags & 255) << 16 | (swipeFlags & 255) << 8;
		}
	}
}
