/*
 * Adapts a list of log strings for a RecyclerView: each row inflates the same item layout,
 * LogViewHolder caches its text view once, and binding copies the string at that position into it.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public class LogViewHolder : RecyclerView.ViewHolder
    {
        public TextView Body { get; private set; }

        public LogViewHolder(View itemView) : base(itemView)
        {
            // Locate and cache view references:
            Body = itemView.FindViewById<TextView>(Resource.Id.log_body);
        }
    }

    public class LogsAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// This is the caller's list object, not a copy; ItemCount reads its current size, so
        /// changes to it appear only after a notify call.
        /// </summary>
        public List<string> lines;

        public LogsAdapter(List<string> items){
            lines = items;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.log_viewholder_itemlist, parent, false);      

            return new LogViewHolder(itemView);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            string details = lines[position];
            LogViewHolder h = holder as LogViewHolder;

            h.Body.Text = details;

        }

        public override int ItemCount
        {
            get { return lines.Count; }
        }
    }
}
