/*
 * Shows a login form for one device received as serialized bytes in the intent extra "devinfo".
 * Which credential fields appear depends on the device type. The device can optionally be saved to
 * the address book, with any entry with the same MAC address replaced. It then hands off to
 * ConnectionSupport.doLogin. The activity is portrait only and kept out of history.
 */
using System;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;

namespace DominaCloud
{
    [Android.App.Activity(Label = "LoginActivity", Exported = false, WindowSoftInputMode = Android.Views.SoftInput.AdjustNothing, NoHistory = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]

    public class LoginActivity : Android.App.Activity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.myAlertDialog);

            // The device travels as a byte array and is rebuilt here; later steps read and change
            // this copy.
            deviceInfo device = (deviceInfo)Intent.GetByteArrayExtra("devinfo").ToObject();
            bool remLog = Intent.GetBooleanExtra("remoteLogin", false);

            EditText user = FindViewById<EditText>(Resource.Id.username);
            EditText pwd = FindViewById<EditText>(Resource.Id.password);
            EditText name = FindViewById<EditText>(Resource.Id.namedevice);
            Switch swSave = FindViewById<Switch>(Resource.Id.saveswitch);
            TextView tv = FindViewById<TextView>(Resource.Id.lab_user);
            TextView tvp = FindViewById<TextView>(Resource.Id.lab_pwd);
            TextView tvn = FindViewById<TextView>(Resource.Id.namedeviceswitch);
            TextView title = FindViewById<TextView>(Resource.Id.alertTitle);
            ImageView bg = FindViewById<ImageView>(Resource.Id.topPanel);
            bg.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.blueheader));
            ImageView ivPlant = FindViewById<ImageView>(Resource.Id.im_plant);
            // Finds the plant icon by name through reflection, for example type Locale gives field
            // impianto_tipo_Locale; if no such drawable field exists, GetField returns null and
            // GetValue throws.
            int r_id = (int)(typeof(Resource.Drawable).GetField("impianto_tipo_" + (device.type).ToString()).GetValue(null));
            ivPlant.SetImageResource(r_id);

            Button login = FindViewById<Button>(Resource.Id.loginButton);

            // The name field and its label are only relevant when the device will be saved.
            swSave.CheckedChange += (sender, e) =>
            {
                name.Visibility = tvn.Visibility = swSave.Checked ? ViewStates.Visible : ViewStates.Gone;
            };

            // Alarm and home-automation devices need a username and password; Locale devices hide
            // both. Any other type keeps the layout's default visibility.
            switch(device.type)
            {
                case(DeviceType.Antifurto):
                    tv.Visibility = ViewStates.Visible;
                    user.Visibility = ViewStates.Visible;
                    tvp.Visibility = ViewStates.Visible;
                    pwd.Visibility = ViewStates.Visible;
                    title.Text = Resources.GetString(Resource.String.startconnectionalarmtext);
                    break;

                case(DeviceType.Domotica):
                    tv.Visibility = ViewStates.Visible;
                    user.Visibility = ViewStates.Visible;
                    tvp.Visibility = ViewStates.Visible;
                    pwd.Visibility = ViewStates.Visible;
                    title.Text = Resources.GetString(Resource.String.startconnectionalarmtext);
                    break;
                
                case(DeviceType.Locale):
                    tv.Visibility = ViewStates.Gone;
                    user.Visibility = ViewStates.Gone;
                    tvp.Visibility = ViewStates.Gone;
                    pwd.Visibility = ViewStates.Gone;
                    title.Text = Resources.GetString(Resource.String.startconnectiontext);
                    break;
            }

            // The keyboard's Done action on the password submits the form and then closes the
            // keyboard; other actions are left to the default handling.
            pwd.EditorAction += (sender, e) =>
            {
                if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
                {
                    login.PerformClick();

                    Android.Views.InputMethods.InputMethodManager inputManager = (Android.Views.InputMethods.InputMethodManager)GetSystemService(InputMethodService);
                    inputManager.HideSoftInputFromWindow(pwd.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);

                }
                else
                {
                    e.Handled = false;
                }
            };

            // A friendly name means the device came from the address book, so the form starts in
            // save mode with stored values filled in.
            if (device.friendlyDesc != null)
            {
                swSave.Checked = true;
                if (device.username != null)
                    user.Text = device.username;
                name.Text = device.friendlyDesc;
            }
            else {
                swSave.Checked = false;
                // Hidden here explicitly because setting Checked to a value it already has may not
                // raise CheckedChange.
                name.Visibility = tvn.Visibility = ViewStates.Gone;
            }

             login.Click += (s, p) =>
            {
                // When saving, the entered credentials and name go into the device, and any entry
                // with the same MAC is removed first so it is replaced instead of duplicated; only
                // the first match is removed.
                if (swSave.Checked)
                {
                    device.password = pwd.Text;
                    if (user.Visibility == ViewStates.Visible)
                        device.username = user.Text;
                    device.friendlyDesc = name.Text;

                    var addressbook = AddressBookManager.GetAddressBook();

                    if (addressbook.Any(x => x.MACAddress == device.MACAddress)) {
                        addressbook.Remove(addressbook.First(x => x.MACAddress == device.MACAddress));
                    }

                    addressbook.Add(device);

                    AddressBookManager.SaveAddressBook(addressbook);
                }

                // Set again outside the save branch so a login without saving still uses what was
                // typed; the username changes only when its field is shown.
                if (user.Visibility == ViewStates.Visible)
                    device.username = user.Text;
                
                device.password = pwd.Text;

                // check hybrid login

                if (GlobalValues.useNewServer && device.canRemoteConnect) {
                    // For a device that can connect remotely on the new server, the login reuses
                    // the cookie container tied to its plant; otherwise it starts with an empty
                    // container.
                    ConnectionSupport.doLogin(
                        this,
                        device,
                        remLog,
                        ConnectionSupport.GetCookieContainer(device.Impianto),
                        only_logged: false);
                        return;
                }
                else {
                    ConnectionSupport.doLogin(
                        this,
                        device,
                        remLog,
                        new System.Net.CookieContainer(),
                        only_logged: false);
                    return;
                }
            };
        }
    }
}
