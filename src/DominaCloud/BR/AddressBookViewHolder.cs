/*
 * Holds the views of one address-book row and turns a tap on the row into a connection attempt for
 * the bound device. The constructor looks up each child view once and registers the holder as the
 * row's click listener. Whoever binds the row must set device before it can be tapped, because
 * OnClick reads it directly. OnClick first runs its checks (MAC address, Wi-Fi for local devices
 * without an Impianto, storage permissions) and reports failures through the private error
 * helpers. It then shows a wait indicator and hands off to ConnectionSupport, choosing the call by
 * device type.
 */
using Android;
using Android.Content;
using Android.Content.PM;
using Android.Net.Wifi;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Xamarin.Essentials;
using AlertDialog = Android.App.AlertDialog;

namespace DominaCloud
{
    public class AddressBookViewHolder : RecyclerView.ViewHolder, View.IOnClickListener
    {
        public TextView Name { get; private set; }
        public TextView Type { get; private set; }
        public TextView Master { get; private set; }
        public ImageView Cloud { get; private set; }
        public ImageView Impianto { get; private set; }
        public ImageView Notifications { get; private set; }
        public ImageView NoAddressIP { get; private set; }
        public ImageView Geoloc { get; private set; }
        public ImageButton Favourite { get; private set; }
        public ImageButton Settings { get; private set; }
        public RelativeLayout Trash { get; private set; }
        public ImageView FavouriteImage { get; private set; }
        public RelativeLayout PanelContainer { get; private set; }
        public LinearLayout MasterLayout { get; private set; }

        /// <summary>
        /// Device bound to this row. OnClick dereferences it with no null check, so it must be
        /// assigned before the row is clickable.
        /// </summary>
        public deviceInfo device;
        public deviceInfo deviceSelected;
        public LinearLayout Cell { get; private set; }
        public AddressBookViewHolder(View itemView) : base(itemView)
        {

            Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
            Type = itemView.FindViewById<TextView>(Resource.Id.type);

            Cloud = base.ItemView.FindViewById<ImageView>(Resource.Id.cloudAddress);
            Notifications = base.ItemView.FindViewById<ImageView>(Resource.Id.ImgNot);
            Geoloc = base.ItemView.FindViewById<ImageView>(Resource.Id.ImgGeo);
            NoAddressIP = base.ItemView.FindViewById<ImageView>(Resource.Id.noAddressIP);
            Impianto = base.ItemView.FindViewById<ImageView>(Resource.Id.imgImpianto);
            Favourite = base.ItemView.FindViewById<ImageButton>(Resource.Id.btnFavourite);
            FavouriteImage = base.ItemView.FindViewById<ImageView>(Resource.Id.ivfavourite);
            Settings = base.ItemView.FindViewById<ImageButton>(Resource.Id.btnSettings);
            Trash = base.ItemView.FindViewById<RelativeLayout>(Resource.Id.TrashContainer);

            MasterLayout = base.ItemView.FindViewById<LinearLayout>(Resource.Id.masterRow);
            Master = base.ItemView.FindViewById<TextView>(Resource.Id.txtMaster);
            PanelContainer = base.ItemView.FindViewById<RelativeLayout>(Resource.Id.panelContainer);

            // The holder is registered only when the item view has no listener yet, so a listener
            // attached elsewhere is kept.
            if (!itemView.HasOnClickListeners) base.ItemView.SetOnClickListener(this);
            Cell = base.ItemView.FindViewById<LinearLayout>(Resource.Id.cell);
        }

        public void OnClick(View view)
        {
            // A device with no MAC address is not connected at all. Antifurto devices get their
            // own message and every other type gets the generic one; then OnClick returns before
            // any wait indicator is shown.
            if (device.MACAddress == null)
            {
                if (device.type == DeviceType.Antifurto)
                {
                    ErroreDevice(Resource.String.erroremacmaster);
                }
                else
                {
                    ErroreDevice(Resource.String.erroremac);
                }
                return;
            }

            // Checks that apply only to local devices; other types skip straight to the wait
            // indicator.
            if (device.type == DeviceType.Locale)
            {
                //Device IOT
                if (device.Impianto == null)
                {
                    // Only checked when Impianto is null. Without a Wi-Fi profile among the active
                    // connection profiles, the attempt stops with a toast.
                    var profiles = Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(ConnectionProfile.WiFi))
                    {
                        ErroreWifiNonTrovate();
                        return;
                    }
                }

                // Both read and write external storage must be granted. If either is missing, the
                // user gets a toast and no connection starts.
                if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadExternalStorage) != Permission.Granted || ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.WriteExternalStorage) != Permission.Granted)
                {
                    ErrorePermessi();
                    return;
                }
            }

            // ShowWait is marshalled to the UI thread. None of the paths below hide it here, so
            // that is left to the connection code they call.
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                GlobalValues.ShowWait("Loading");
            });

            if (device.type == DeviceType.Locale)
            {
                // Devices with canRemoteConnect connect through ConnectToIOTDevice on a new
                // thread, so the UI thread is not blocked. The others call doConnectLocale
                // directly on the calling thread with a fresh, empty cookie container.
                if (device.canRemoteConnect)
                {
                    var th = new Thread(() =>
                    {
                        ConnectionSupport.ConnectToIOTDevice(device.LocalIpAddress, device.MACAddress, device.Impianto);
                    });
                    th.Start();
                }
                else
                {
                    ConnectionSupport.doConnectLocale(device.LocalIpAddress, new CookieContainer(), GlobalValues.mainVC);
                }
                // Local devices end here; the saved-cookie connection below serves every other
                // device type.
                return;
            }

            var cookie = ConnectionSupport.getCookie(device, false);

            // The fifth argument is the inverse of rh.isWifi: it is true when rh reports no Wi-Fi
            // and false when it reports Wi-Fi.
            ConnectionSupport.doSavedConnect(GlobalValues.mainVC.loadingOverlay, device, GlobalValues.mainVC, cookie, !(GlobalValues.rh.isWifi), false);
        }

        private void ErroreWifiNonTrovate()
        {
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.erroreWifiConnessoWifi, ToastLength.Long).Show();
            });
        }

        private void ErrorePermessi()
        {
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                Toast.MakeText(GlobalValues.mainVC, Resource.String.erroreConnectionPermission, ToastLength.Long).Show();
            });
        }

        /// <summary>
        /// Hides any wait indicator before showing the dialog, so it can be called from a path that
        /// already showed one. The OK button only dismisses the dialog.
        /// </summary>
        private void ErroreDevice(int resource)
        {
            GlobalValues.HideWait();
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                var builder = new AlertDialog.Builder(GlobalValues.mainVC);
                builder.SetTitle(
                    GlobalValues.mainVC.Resources.GetString(Resource.String.erroremactitle)
                );
                builder.SetMessage(GlobalValues.mainVC.Resources.GetString(resource));
                builder.SetPositiveButton(
                    "OK",
                    (senderAlert, args) =>
                    {
                    }
                );
                builder.Show();
            });
        }
    }
}
