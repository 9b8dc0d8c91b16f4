/*
 * Callback that asks to start dragging the given RecyclerView row holder.
 */
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public interface IOnStartDragListener
    {
        void OnStartDrag(RecyclerView.ViewHolder viewHolder);
    }
}
