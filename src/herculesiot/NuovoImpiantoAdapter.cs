/*
 * Lists entries described by string dictionaries as cards with an image and a name; each
 * dictionary needs the keys immagine, nome and id. Binding finds the drawable whose field name
 * equals immagine by reflection. DisableItemd uses the login state to decide whether a card is
 * drawn grey or blue. OnClick applies the same DisableItemd check before passing the position to
 * the listener, so disabled cards both look inactive and ignore taps.
 */
using System.Collections.Generic;   // For List class
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public class NuovoImpiantoAdapter : RecyclerView.Adapter, View.IOnClickListener
    {

        /// <summary>
        /// A dictionary without immagine, nome or id throws KeyNotFoundException during bind or
        /// click.
        /// </summary>
        public List<Dictionary<string, string>> items;
        public iOnClickItemListener listener;
        NuovoImpiantoViewHolder _reOrderViewHolder;

        public NuovoImpiantoAdapter(List<Dictionary<string, string>> data, iOnClickItemListener _listener)
        {
            items = data;
            listener = _listener;
        }

        // Create new views (invoked by the layout manager)
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.nuovoimpiantocell, parent, false);

            RecyclerView.ViewHolder nuovoImpiantoViewHolder = new NuovoImpiantoViewHolder(layoutView);
            return nuovoImpiantoViewHolder;
        }

        // Replace the contents of a view (invoked by the layout manager)
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var item = items[position];

            // Reflection turns the immagine name into a drawable id: a name such as ic_home reads
            // the static field Resource.Drawable.ic_home. If no field has that name, GetField
            // returns null and this line throws.
            int resourceId = (int)typeof(Resource.Drawable).GetField(item["immagine"]).GetValue(null);

            if (holder is NuovoImpiantoViewHolder viewHolder)
            {
                _reOrderViewHolder = viewHolder;

                // On every bind, new layout params are copied from the current ones and given
                // fixed margins: 40 on top and 10 on each side.
                viewHolder.ItemView.LayoutParameters = new LinearLayout.LayoutParams(viewHolder.ItemView.LayoutParameters)
                {
                    TopMargin = 40,
                    LeftMargin = 10,
                    RightMargin = 10,
                };

                viewHolder.txtImpianto.Text = item["nome"];
                viewHolder.imgImpianto.SetImageResource(resourceId);

                // Set up the OnClickListener for this view holder's View:
                viewHolder.ItemView.SetOnClickListener(this);
                // OnClick uses this position to find the item again.
                viewHolder.ItemView.Tag = position;
                if (DisableItemd(item["id"]))
                {
                    viewHolder.PanelContainer.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.froundshadowgrey));
                }
                else
                {
                    viewHolder.PanelContainer.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.settingsselectedbuttonblue));

                }

            }

        }
        /// <summary>
        /// Returns true only when the user is logged out and the id is not "3". Logged out, id "1"
        /// is disabled and id "3" stays enabled; logged in, every id is enabled.
        /// </summary>
        public bool DisableItemd(string type)
        {
            if (!GlobalValues.loggedIn && type != "3") return true;
            return false;
        }
        public override int ItemCount
        {
            get { return items.Count; }
        }




        // Raise an event when the item-click takes place:
        public void OnClick(View v)
        {
            // The item is checked again at click time, so the login state in effect now, not at
            // bind time, decides whether the tap is passed on.
            Dictionary<string, string> item = items[(int)v.Tag];
            if (!DisableItemd(item["id"]))
            {
                listener.OnClickItem((int)v.Tag);
            }

        }
    }


    /// <summary>
    /// Caches the views of nuovoimpiantocell that binding fills in or recolors.
    /// </summary>
    public class NuovoImpiantoViewHolder : RecyclerView.ViewHolder
    {
        public TextView txtImpianto { get; private set; }
        public ImageView imgImpianto { get; private set; }


        public RelativeLayout PanelContainer { get; private set; }
        public LinearLayout MasterLayout { get; private set; }

        public int position;

        // Locate and cache view references:
        public NuovoImpiantoViewHolder(View itemView) : base(itemView)
        {
            txtImpianto = itemView.FindViewById<TextView>(Resource.Id.txtnomeimpianto);
            imgImpianto = ItemView.FindViewById<ImageView>(Resource.Id.imgdevice);
            MasterLayout = ItemView.FindViewById<LinearLayout>(Resource.Id.masterlayout);
            PanelContainer = ItemView.FindViewById<RelativeLayout>(Resource.Id.panelcontainer);
        }


    }
}
