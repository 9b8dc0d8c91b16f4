/*
 * Lists the IoTDevice objects in an ArrayList as wizard rows. Each row shows a numbered index, the
 * device name as an underlined button, its Uid, MAC and mesh value, an identify button and a
 * selection checkbox. Handlers are attached once per row view and find their device through the
 * position in each control's Tag, which every bind updates. Identify and selection changes go to
 * the iOnIdentifyIOTItemListener by MAC address. Renaming happens locally through OpenDialog,
 * which needs the Activity set by notify.
 */
using System;
using System.Collections.Generic;   // For List class
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

using Android.Widget;
using Android.Views;
using Android.OS;

using AndroidX.RecyclerView.Widget;

using DominaCloud.Fragments;

using System.Collections;
using dominacloud_ios.ServiceClasses;
using System.Threading.Tasks;
using System.Threading;

namespace DominaCloud
{
    public class WizardAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Items are cast to IoTDevice on bind and in every handler, so any other element type
        /// throws InvalidCastException.
        /// </summary>
        public ArrayList devices;
        public Activity activity;
        public iOnIdentifyIOTItemListener listener;

        public WizardAdapter(ArrayList items, iOnIdentifyIOTItemListener _listener)
        {
            devices = items;
            listener = _listener;
        }

        /// <summary>
        /// Swaps in a new list, records the activity that OpenDialog builds its views with, and
        /// redraws all rows. The constructor leaves activity unset, so this must run before a name
        /// can be edited.
        /// </summary>
        public void notify(Activity act, ArrayList items)
        {
            devices = items;
            activity = act;
            NotifyDataSetChanged();
        }

        // Create new views (invoked by the layout manager)
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.wizard_devices_row, parent, false);

            RecyclerView.ViewHolder wizardViewHolder = new WizardViewHolder(layoutView);
            return wizardViewHolder;
        }

        // Replace the contents of a view (invoked by the layout manager)
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            IoTDevice item = (IoTDevice)devices[position];
            if (holder is WizardViewHolder viewHolder)
            {

                viewHolder.ItemView.Tag = position;
                viewHolder.Uid.Text = "Uid:"+ item.Uid;
                viewHolder.Name.Text = item.Name;
                int num = position + 1;
                // Pads the 1-based index to two digits: position 0 shows 01, and position 9 shows
                // 10.
                viewHolder.Num.Text = (num <= 9 ? ("0" + num) : "" + num);
                viewHolder.Name.Tag = position;
                // HasOnClickListeners keeps a recycled row from getting the same handler twice.
                // The Tag set above points the handler at the device now shown.
                if (!viewHolder.Name.HasOnClickListeners) viewHolder.Name.Click += EditDialogName;

                viewHolder.Check.Tag = position;
                viewHolder.Check.SetBackgroundResource(Resource.Drawable.settingsidentifybutton);
                viewHolder.Check.Enabled = true;
                if (!viewHolder.Check.HasOnClickListeners) viewHolder.Check.Click += IdentityDialog;

                // This Paint is used only to get the underline flag for the name button.
                Paint paint = new Paint();
                paint.Color = Color.Black;
                paint.Flags = PaintFlags.UnderlineText;

                viewHolder.Name.PaintFlags = paint.Flags;

                viewHolder.Mac.Text = "Mac:" + item.Mac;
                viewHolder.Mesh.Text = item.Mesh;
                viewHolder.ChkSelected.Checked = item.Selected;
                viewHolder.ChkSelected.Tag = position;
                if (!viewHolder.ChkSelected.HasOnClickListeners) viewHolder.ChkSelected.Click += ChkSelectedDevice;
                // Only devices whose Mesh is "N" can be picked. For the others the checkbox is
                // disabled and Invisible, which keeps its space so the row layout does not shift.
                viewHolder.ChkSelected.Enabled = (item.Mesh == "N");
                if (item.Mesh == "N")
                    viewHolder.ChkSelected.Visibility = ViewStates.Visible;
                else
                    viewHolder.ChkSelected.Visibility = ViewStates.Invisible;

                viewHolder.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.settingsselectedbuttonblue));




            }


        }

        public override int ItemCount
        {
            get { return devices.Count; }
        }

        /// <summary>
        /// Sends the device MAC to the listener, then greys out and disables the button. A
        /// background task waits 4000 ms and restores the button on the UI thread, because views
        /// must be changed only from that thread.
        /// </summary>
        private void IdentityDialog(object s, EventArgs e)
        {
            Button btn = (Button)s;
            // Tag holds a boxed int, so ToString followed by int.Parse recovers the position.
            int position = int.Parse(btn.Tag.ToString());

            listener.onIdentifyDevice(((IoTDevice)devices[position]).Mac);
            btn.SetBackgroundResource(Resource.Drawable.settingsbuttondisabled);
            btn.Enabled = false;

            Task.Factory.StartNew(() =>
            { // start task to delay our work
                Thread.Sleep(4000);
                // you can't update the UI from background tasks
                GlobalValues.mainVC.RunOnUiThread(() =>
                {
                    btn.SetBackgroundResource(Resource.Drawable.settingsidentifybutton);
                    btn.Enabled = true;
                });
            });

        }

        private void EditDialogName(object s, EventArgs e)
        {
            Button btn = (Button)s;
            int position = int.Parse(btn.Tag.ToString());
            OpenDialog((IoTDevice)devices[position]);


        }
        /// <summary>
        /// Flips Selected on the IoTDevice itself, so the next bind shows the new state, then tells
        /// the listener which MAC changed.
        /// </summary>
        private void ChkSelectedDevice(object s, EventArgs e)
        {
            Button btn = (Button)s;
            int position = int.Parse(btn.Tag.ToString());
            IoTDevice dev = (IoTDevice)devices[position];
            dev.Selected = !dev.Selected;
            listener.onSelectedDevice(dev.Mac);
        }

        /// <summary>
        /// Opens a rename dialog filled with the current name. Save trims the text and accepts it
        /// only if it has 1 to 14 characters, each a letter, digit, space, underscore or hyphen.
        /// "Luce cucina" passes, while "Luce.1" or a blank entry shows a toast and leaves the name
        /// as it was. A valid name is written to the item and every row redraws.
        /// </summary>
        public void OpenDialog(IoTDevice item)
        {
            var et = new EditText(activity);
            et.SetText(item.Name, TextView.BufferType.Editable);

            AlertDialog.Builder alert = new AlertDialog.Builder(activity);
            alert.SetTitle(GlobalValues.mainVC.Resources.GetString(Resource.String.requestinsertnameplace));
            alert.SetView(et);
            alert.SetPositiveButton(activity.Resources.GetString(Resource.String.save), (senderAlert, args) =>
            {

                string str = et.Text.Trim();
                bool isAlphaNumerics = str.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-');

                if (str.Length > 0 && str.Length <= 14 && isAlphaNumerics)
                {
                    item.Name = str;
                    NotifyDataSetChanged();
                }
                else
                {
                    Toast.MakeText(GlobalValues.mainVC, Resource.String.notvalidchars, ToastLength.Long).Show();

                }
            });
            alert.SetNegativeButton(activity.Resources.GetString(Resource.String.cancel), (senderAlert, args) => { });
            alert.Show();
            et.RequestFocus();

        }



    }

    public class MyDataSetWizardObserver : RecyclerView.AdapterDataObserver
    {
        public override void OnChanged()
        {
            base.OnChanged();
        }
    }

    /// <summary>
    /// Caches the views of wizard_devices_row; the name and identify controls are Buttons so they
    /// can take taps.
    /// </summary>
    public class WizardViewHolder : RecyclerView.ViewHolder
    {
        public TextView Uid { get; private set; }
        public TextView Mac { get; private set; }
        public TextView Num { get; private set; }

        public TextView Mesh { get; private set; }

        public CheckBox ChkSelected { get; private set; }

        public LinearLayout Cell { get; private set; }
        public Button Name { get; private set; }

        public Button Check { get; private set; }

        public WizardViewHolder(View itemView) : base(itemView)
        {
            // Locate and cache view references:
            Uid = itemView.FindViewById<TextView>(Resource.Id.uid);
            Mac = itemView.FindViewById<TextView>(Resource.Id.mac);
            Mesh = ItemView.FindViewById<TextView>(Resource.Id.mesh);
            Num = ItemView.FindViewById<TextView>(Resource.Id.num);
            ChkSelected = ItemView.FindViewById<CheckBox>(Resource.Id.chkSelected);
            Cell = ItemView.FindViewById<LinearLayout>(Resource.Id.cell);
            Name = ItemView.FindViewById<Button>(Resource.Id.btnName);
            Check = ItemView.FindViewById<Button>(Resource.Id.btncheck);

        }
    }
}
