/*
 * Binds the device address book to a reorderable RecyclerView of cards. OnBindViewHolder turns
 * each deviceInfo into icons, labels, backgrounds and visibilities, reading global state such as
 * cloud connectivity, login status and the single favourite MAC held by ConnectionSupport. A long
 * press hands the card's holder to the drag listener, and the ItemTouchHelper callback then calls
 * OnItemMove to reorder the devices list in place. Settings taps go to the IOT listener, and trash
 * taps open a dialog that can drop matching IOT book entries and ask the listener to reload.
 * Because holders are recycled, each bind sets every visibility it touches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AndroidX.RecyclerView.Widget;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace DominaCloud
{
    public class AddressBookRVAdapter : RecyclerView.Adapter, ITemTouchHelperAdapter, View.IOnLongClickListener
    {
        public List<deviceInfo> devices;
        /// <summary>
        /// Indexed by the numeric value of deviceInfo.type in OnBindViewHolder, so a type outside 0
        /// to 3 throws; each entry is used as a string resource name for the subtitle.
        /// </summary>
        public   String[] types = { "TS01", "WEBSERVER", "BURGLAR_ALARM", "IOT_Wireless" };

        readonly IOnStartDragListener _mDragStartListener;
        readonly IOnDeviceIOTItemListener _mIOTListener;
        AddressBookViewHolder _reOrderViewHolder;

        /// <summary>
        /// Keeps the caller's list object itself, so moves and dismissals made here change that
        /// same list.
        /// </summary>
        public AddressBookRVAdapter(List<deviceInfo> items, IOnStartDragListener mDragStartListener, IOnDeviceIOTItemListener mIOTListener)
        {
            devices = items;
            _mDragStartListener = mDragStartListener;
            _mIOTListener = mIOTListener;
        }

        /// <summary>
        /// Every row uses the same card layout, so viewType is not consulted.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.rv_item_new_design, parent, false);

            return new AddressBookViewHolder(itemView);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            deviceInfo di = devices[position];
            AddressBookViewHolder h = holder as AddressBookViewHolder;
            _reOrderViewHolder = h;

            // Finds the icon by reflection: the Resource.Drawable field named impianto_tipo_
            // followed by the type's ToString() text. If no such field exists, GetField returns
            // null and the lookup throws.
            int imparesource = (int)typeof(Resource.Drawable).GetField("impianto_tipo_" + devices[position].type.ToString()).GetValue(null);

            h.Impianto.SetImageResource(imparesource);  //assegna le icone

            // The adapter itself handles long clicks; the holder is stored in Tag so OnLongClick
            // can pass it to the drag listener.
            holder.ItemView.SetOnLongClickListener(this);
            holder.ItemView.Tag = h;


            //imposta le dimensioni della cella
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(h.ItemView.LayoutParameters);
            // Margins are set in raw pixels on a copy of the current layout parameters.
            layoutParams.TopMargin = 40;
            layoutParams.LeftMargin = 10;
            layoutParams.RightMargin = 10;
            h.ItemView.LayoutParameters = layoutParams;

            //Associazione dei dati allo ViewHolder

            h.device = di;

            // Devices without a MAC address get a distinct card background; the Locale branch
            // below may still replace it.
            if (devices[position].MACAddress == null) {
                h.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.CustomCellCalledDevice));
            } else {
                h.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.CustomCell));
            }

            //Titolo
            h.Name.Text = devices[position].friendlyDesc;
            // Remote-capable devices get a suffix on their name while the cloud link in
            // GlobalValues.rh reports offline.
            if (devices[position].canRemoteConnect && !GlobalValues.rh.isOnline)
            { //controller SEM offline
                h.Name.Text += GlobalValues.mainVC.Resources.GetString(Resource.String.impianto_mancaconnsrv);
            }

            //sottotitolo (tipo)
            
            int resId = GlobalValues.mainVC.Resources.GetIdentifier(types[devices[position].type], "string", GlobalValues.mainVC.PackageName);
            // GetIdentifier returns 0 when no string resource has that name; the subtitle then
            // keeps whatever text the recycled holder already had.
            if (resId > 0)
            {
                h.Type.Text = GlobalValues.mainVC.Resources.GetString(resId);
            }

            //Icona notifiche
            if (devices[position].Notifications) h.Notifications.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_notifiche_icona_on));
            else h.Notifications.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_notifiche_icona_off));

            //Icona geolocalizza
            if (devices[position].GeoLocalization) h.Geoloc.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_geo_icona_on));
            else h.Geoloc.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_geo_icona_off));

            //Il wifi non puo essere geolocalizzato
            if (devices[position].type == DeviceType.Antifurto || devices[position].type == DeviceType.Locale)
            {
                // Antifurto and Locale devices hide the geolocation icon; Invisible rather than
                // Gone keeps its space, so the row layout does not shift.
                h.Geoloc.Visibility = ViewStates.Invisible;
            }
            else
            {
                h.Geoloc.Visibility = ViewStates.Visible;
            }

            // Both are reset to Gone on every bind because holders are recycled; only the
            // unconfigured Locale branch below shows them again.
            h.NoAddressIP.Visibility = ViewStates.Gone;
            h.Trash.Visibility = ViewStates.Gone;

            if (devices[position].type == DeviceType.Locale)
            {
                h.Settings.Visibility = ViewStates.Visible;
                //esiste l'impianto collegato, altrimenti si tratta di un controller non ancora configurato
                if (devices[position].Impianto == null)
                {
                    h.Trash.Visibility = ViewStates.Visible;

                    if (devices[position].canRemoteConnect) h.Name.Text += " - ROUTER";
                    else h.Name.Text += " - ACCESS POINT";



                    // For an unconfigured Locale controller, isLocaleSalvatodaRicerca picks the
                    // not-reachable background, otherwise the reachable one, replacing the
                    // background set earlier.
                    if (devices[position].isLocaleSalvatodaRicerca())
                    { //controller RT ma locale perche scoperto via UDP segna in rosso
                        h.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.CustomCellNotReachable));
                    }
                    else
                    {
                        h.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.CustomCellReachable));
                    }

                    // The missing-address badge appears only for a non-null, empty LocalIpAddress;
                    // a null address leaves it hidden.
                    if (devices[position].LocalIpAddress != null && devices[position].LocalIpAddress.Length <= 0)
                    {
                        h.NoAddressIP.Visibility = ViewStates.Visible;
                    }
                }
                //Setta lo sfondo in funzione se connesso via cloud o in rete locale
                if (devices[position].originallyLocal && devices[position].isLocaleSalvatodaRicerca() && devices[position].Impianto != null)
                {//icona margherita
                    // The branches are tested in order and the first match wins: a configured
                    // device that is originally local and saved from search gets one icon, any
                    // other originally local device gets the LAN icon, and everything else gets
                    // the cloud icon.
                    h.Settings.SetBackgroundResource(Resource.Drawable.new_impostazioni_si_locale);
                }
                else if (devices[position].originallyLocal)
                {//icona fulmine
                    h.Settings.SetBackgroundResource(Resource.Drawable.new_impostazioni_si_lan);
                }
                else
                {//icona cloud
                    h.Settings.SetBackgroundResource(Resource.Drawable.new_impostazioni_si_cloud);
                }
            }
            else
            {
                h.Settings.Visibility = ViewStates.Gone;
            }
            
            // Stores the bind-time position for SettingClickActionHandler, which parses it back to
            // index devices.
            h.Settings.Tag = position;
            // The guard ensures a recycled view never gets a second handler; the one shared
            // handler reads Tag fresh on each click.
            if (!h.Settings.HasOnClickListeners){
                h.Settings.Click += SettingClickActionHandler;
            }

            if (!h.Trash.HasOnClickListeners){
				// Registered once per view, so it reads the holder's current AdapterPosition at
				// click time; a negative value means the row is no longer in the adapter, and the
				// tap is ignored.
				h.Trash.Click += (s, e) => {
                    int pos = h.AdapterPosition;
                    if (pos < 0) return;
                    DisplayCustomDialog(GlobalValues.mainVC.Resources.GetString(Resource.String.remove_and_restore_plant_confirm_title), // dialog title
                    GlobalValues.mainVC.Resources.GetString(Resource.String.remove_and_restore_plant_confirm_message), // dialog message
                    GlobalValues.mainVC.Resources.GetString(Resource.String.button_remove), // dialog positive button label
                    GlobalValues.mainVC.Resources.GetString(Resource.String.button_restore), // dialog negative button label
                    devices[pos] );
				};

			}
            
            // ConnectionSupport holds a single favourite MAC; this row counts as favourite when
            // its MAC matches.
            bool isFavourite = ConnectionSupport.isFavourite(devices[position].MACAddress);

            // The star is hidden for devices without a password unless they are Locale, and for
            // every device when not logged in; if such a device was the favourite, the favourite
            // is cleared.
            if ((devices[position].password == null && devices[position].type != DeviceType.Locale) || (!GlobalValues.loggedIn))
            {
                h.Favourite.Visibility = ViewStates.Invisible;
                if (isFavourite) ConnectionSupport.setFavourite(null);
            } else {
                h.Favourite.Visibility = ViewStates.Visible;

                if (isFavourite) {
                    h.FavouriteImage.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_favorite_added));
                } else {
                    h.FavouriteImage.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.new_favorite_add));
                }

                if (!h.Favourite.HasOnClickListeners)
                {
                    // Toggles the favourite: tapping the current one clears it, and tapping any
                    // other row replaces it.
                    h.Favourite.Click += (s, e) =>
                    {
                        int pos = h.AdapterPosition;
                        if (pos < 0) return;
                        if (ConnectionSupport.isFavourite(devices[pos].MACAddress))
                        {
                            ConnectionSupport.setFavourite(null);
                            Toast.MakeText(GlobalValues.mainVC, Resource.String.favourite_del, ToastLength.Long).Show();
                        }
                        else
                        {
                            ConnectionSupport.setFavourite(devices[pos].MACAddress);
                            Toast.MakeText(GlobalValues.mainVC, Resource.String.favourite_add, ToastLength.Long).Show();
                        }

                        // Rebinds every row, since changing the single favourite also changes the
                        // star on the previously marked row.
                        NotifyDataSetChanged();
                    }; 

                }
            }
            // The star image follows its container's visibility.
            h.FavouriteImage.Visibility = h.Favourite.Visibility;

            if (di.isMaster && di.slaves.Count > 0)
            {               
                // Only the first slave is shown. A description that splits on " - " into exactly
                // two parts shows the trimmed second part, so "Casa - Garage" gives "Garage"; any
                // other count, such as "A - B - C", shows the whole text.
                string[] impianto = di.slaves[0].description.Split(" - ");
                if(impianto.Length == 2)
                {
                    h.Master.Text = impianto[1].Trim();
                }
                else
                {
                    h.Master.Text = di.slaves[0].description;
                }
               
                h.MasterLayout.Visibility = ViewStates.Visible;
            }
            else
            {
               h.MasterLayout.Visibility = ViewStates.Gone;
            }
           
            // Starts from the offline icon, so devices that are not remote-capable keep it. A
            // remote device switches to disconnected when Status is 0 and to connected otherwise,
            // but only while the cloud link is online.
            h.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_offline));
            if (devices[position].canRemoteConnect)
            {
                if (!GlobalValues.rh.isOnline)
                {
                        h.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_offline));
                        
                }
                else
                {
                    if (devices[position].Status == 0)
                    {
                        h.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_disconnected));
                    }
                    else
                    {
                        h.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_connected));
                    }

                }
            }
            // An unconfigured router hides the cloud and notification icons; every other row shows
            // them.
            if (devices[position].type == DeviceType.Locale && devices[position].Impianto == null)
            { //router non configurato
                h.Cloud.Visibility = ViewStates.Gone;
                h.Notifications.Visibility = ViewStates.Gone;
            }
            else
            {
                h.Cloud.Visibility = ViewStates.Visible;
                h.Notifications.Visibility = ViewStates.Visible;
            }

        }

        void SettingClickActionHandler(Object s, EventArgs e)
        {
            // The sender must be an ImageButton whose Tag holds the row position set during
            // binding.
            int tag = Int32.Parse(((ImageButton)s).Tag.ToString());

            _mIOTListener.OnOpenSettingIOT(devices[tag]);
        }

        public override int ItemCount
        {
            get { return devices.Count; }
        }

        /// <summary>
        /// Removes the first list item equal to the one at position, then tells the view that row
        /// is gone.
        /// </summary>
        public void OnItemDismiss(int position)
        {
            deviceInfo deviceItem = devices[position];
            devices.Remove(deviceItem);
            NotifyItemRemoved(position);
        }

        public bool OnItemMove(int oldIndex, int newIndex)
        {
            // Moves by removal and then insertion: moving index 0 to 2 in [A, B, C] gives [B, C,
            // A]. Both rows are then rebound so their Settings tags hold their new positions.
            deviceInfo deviceItem = devices[oldIndex];
            devices.RemoveAt(oldIndex);
            devices.Insert(newIndex, deviceItem);
            NotifyItemMoved(oldIndex, newIndex);
            NotifyItemChanged(oldIndex);
            NotifyItemChanged(newIndex);
            return true;
        }  
        
        //Drag and drop ordinamento lista centrali
        public bool OnLongClick(View v)
        {
            // Returning true marks the long press as consumed.
            _mDragStartListener.OnStartDrag((AddressBookViewHolder)v.Tag);
            return true;
        }

        /// <summary>
        /// Confirmation dialog for an unconfigured controller. The positive button, on the UI
        /// thread, removes every IOT book entry whose RNMac equals the device MAC, saves the book
        /// even if nothing changed, and asks the listener to reload. The negative button completes
        /// the returned task with its own label.
        /// </summary>
        private Task<string> DisplayCustomDialog(string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel, deviceInfo dev)
        {
            var tcs = new TaskCompletionSource<string>();

            var alert = new AlertDialog.Builder(GlobalValues.mainVC);

            alert.SetTitle(dialogTitle);
            alert.SetMessage(dialogMessage);

            alert.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) =>
            {

                GlobalValues.mainVC.RunOnUiThread(() =>
                {
                    List<deviceInfoIOT> res = AddressBookManager.GetIOTBook();
                    if (res.Exists(x => x.RNMac == dev.MACAddress))
                    {
                        res.RemoveAll(x => x.RNMac == dev.MACAddress);
                    }
                    AddressBookManager.SaveIOTBook(res);
                    _mIOTListener.OnReloadData();
                });
            });

            alert.SetNegativeButton(dialogNegativeBtnLabel, (senderAlert, args) =>
            {
                tcs.SetResult(dialogNegativeBtnLabel);
            });

            Dialog dialog = alert.Create();
            dialog.Show();

            return tcs.Task;
        }
    }
}
