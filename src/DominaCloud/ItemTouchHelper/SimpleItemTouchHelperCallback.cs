/*
 * Connects an ItemTouchHelper to an ITemTouchHelperAdapter: it allows only vertical drags and
 * forwards moves and dismissals to the adapter by adapter position.
 */
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public class SimpleItemTouchHelperCallback : ItemTouchHelper.Callback
    {
        readonly ITemTouchHelperAdapter _mAdapter;

        public SimpleItemTouchHelperCallback(ITemTouchHelperAdapter adapter)
        {
            _mAdapter = adapter;
        }


        public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            // Drag flags are up and down and swipe flags are 0, so rows can be reordered but not
            // swiped away.
            return MakeMovementFlags(ItemTouchHelper.Up | ItemTouchHelper.Down, 0);
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            // Rows of different view types never swap.
            if (viewHolder.ItemViewType != target.ItemViewType)
            {
                return false;
            }

            _mAdapter.OnItemMove(viewHolder.AdapterPosition, target.AdapterPosition);

            return true;
        }

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {

            _mAdapter.OnItemDismiss(viewHolder.AdapterPosition);
        }
    }

    

}
