using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    /// <summary>
    /// This interface gets notified when a row was "moved" or when a row gets
    /// swiped to one of the sides off screen.
    /// </summary>
    public interface ITemTouchHelperAdapter
    {
        /// <summary>
        /// Both arguments are row positions; the bool result goes back to the caller.
        /// </summary>
        bool OnItemMove(int fromPosition, int toPosition);

        void OnItemDismiss(int position);
    }
}
