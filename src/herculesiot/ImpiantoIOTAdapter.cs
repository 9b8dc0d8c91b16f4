/*
 * Fills a RecyclerView with one row per UDPReponse, showing its name and its IP and MAC addresses.
 * Each bound row keeps its list position in its Tag. The adapter itself listens for clicks and
 * long clicks on every row, so both handlers read that Tag and pass the position to the matching
 * listener from the constructor. The list is held by reference, so changes the caller makes show
 * once the RecyclerView refreshes.
 */
using System.Collections.Generic;   // For List class
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace DominaCloud
{
    public class ImpiantoIOTAdapter : RecyclerView.Adapter, View.IOnClickListener, View.IOnLongClickListener
    {

        /// <summary>
        /// Shared with the caller, not copied; ItemCount reads its current size each time.
        /// </summary>
        public List<UDPReponse> impianti;
        public iOnClickItemListener listener;
        public iOnLongClickItemListener listener_long;

        public ImpiantoIOTAdapter(List<UDPReponse> items, iOnClickItemListener _listener, iOnLongClickItemListener _listener_long)
        {
            impianti = items;
            listener_long = _listener_long;
            listener = _listener;
        }



        // Create new views (invoked by the layout manager)
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.wizard_impianto_row, parent, false);

            return new WizardImpiantoDialogHolder(layoutView);
        }

        // Replace the contents of a view (invoked by the layout manager)
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            UDPReponse iot = impianti[position];
            if (holder is WizardImpiantoDialogHolder viewHolder)
            {
                viewHolder.Nome.Text =  iot.nome;
                viewHolder.Info.Text = "IP: " + iot.ip_address + " Mac:"+iot.mac;
                
                // Setting a listener again on a recycled row replaces the old one rather than
                // adding a second. The Tag update below keeps the reported position current.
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
        /// Returning true consumes the long press, so no ordinary click follows it.
        /// </summary>
        public bool OnLongClick(View v)
        {
            listener_long.OnLongClickItem((int)v.Tag);
            return true;
        }


    }

    /// <summary>
    /// Caches the two TextViews of wizard_impianto_row so binding does not search the layout again.
    /// </summary>
    public class WizardImpiantoDialogHolder : RecyclerView.ViewHolder
    {
        public TextView Nome { get; private set; }
        public TextView Info { get; private set; }

        public WizardImpiantoDialogHolder(View itemView) : base(itemView)
        {
            // Locate and cache view references:
            Nome = itemView.FindViewById<TextView>(Resource.Id.nome);
            Info = itemView.FindViewById<TextView>(Resource.Id.info);
        }
    }

}
