/*
 * Lists existing installations as deviceInfoIOT rows, each showing the SSID and one info line
 * built from router presence, mesh ID and IP address. Each row keeps its position in Tag. The
 * adapter acts as click and long-click listener and forwards that position to the listeners given
 * in the constructor. notify replaces the list and redraws every row; its Activity argument is not
 * stored.
 */
using System.Collections.Generic;   // For List class
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public class WizardImpiantoEsistenteAdapter : RecyclerView.Adapter, View.IOnClickListener, View.IOnLongClickListener
    {

        public List<deviceInfoIOT> impianti;
        public iOnClickItemListener listener;
        public iOnLongClickItemListener listener_long;

        public WizardImpiantoEsistenteAdapter(List<deviceInfoIOT> items, iOnClickItemListener _listener, iOnLongClickItemListener _listener_long)
        {
            impianti = items;
            listener_long = _listener_long;
            listener = _listener;
        }

        public void notify(Activity act, List<deviceInfoIOT> items)
        {
            impianti = items;
            NotifyDataSetChanged();
        }

        // Create new views (invoked by the layout manager)
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.wizard_headunit_esistenti_row, parent, false);

            RecyclerView.ViewHolder headunit_esistenti = new WizardImpiantoEsistenteViewHolder(layoutView);
            return headunit_esistenti;
        }

        // Replace the contents of a view (invoked by the layout manager)
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            deviceInfoIOT iot = impianti[position];
            if (holder is WizardImpiantoEsistenteViewHolder viewHolder)
            {
                viewHolder.SSID.Text = iot.Ssid;
                // With HasRouter true and MeshID 5, the text starts "Router SI - MeshID: 5 + IP: "
                // and the address follows.
                viewHolder.Info.Text = (iot.HasRouter ? "Router SI" : "Router NO") + " - MeshID: " + iot.MeshID + " + IP: " + iot.IpAddress;
               
                viewHolder.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.settingsselectedbuttonblue));

                // Setting the listeners again on a recycled row replaces the earlier ones, and the
                // Tag update below keeps the reported position current.
                viewHolder.ItemView.SetOnClickListener(this);
                viewHolder.ItemView.SetOnLongClickListener(this);

                viewHolder.ItemView.Tag = position;

            }
        }

        public override int ItemCount
        {
            get { return impianti.Count; }
        }

       

        // Raise an event when the item-click takes place:
        public void OnClick(View v)
        {
            listener.OnClickItem((int)v.Tag);
        }

        /// <summary>
        /// Returns true to consume the long press, so no plain click is raised after it.
        /// </summary>
        public bool OnLongClick(View v)
        {
            listener_long.OnLongClickItem((int)v.Tag);
            return true;
        }


    }

    /// <summary>
    /// Caches SSID, Info and Cell from wizard_headunit_esistenti_row for binding.
    /// </summary>
    public class WizardImpiantoEsistenteViewHolder : RecyclerView.ViewHolder
    {
        public TextView SSID { get; private set; }
        public TextView Info { get; private set; }


        public LinearLayout Cell { get; private set; }

        public WizardImpiantoEsistenteViewHolder(View itemView) : base(itemView)
        {
            // Locate and cache view references:
            SSID = itemView.FindViewById<TextView>(Resource.Id.ssid);
            Info = itemView.FindViewById<TextView>(Resource.Id.info);
            Cell = ItemView.FindViewById<LinearLayout>(Resource.Id.cell);

        }
    }

}
