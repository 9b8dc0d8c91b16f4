/*
 * Presents the options screen, whose switches mirror fields of GlobalValues and call saveOptions
 * after each change. Expert mode and discarding the web view are plain toggles. Turning group mode
 * on stores the JOLLY value and shows a row that opens KeyValueSelectActivity. The debug web view
 * switch needs a password and a version number before it stays on. setGroupModeTitle and
 * setDebugWebviewTitle rebuild their labels from GlobalValues, and OnResume refreshes the group
 * mode label each time the fragment resumes.
 */
using System;
using System.Collections.Generic;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Text;
using Android.App;
using Android.Text.Format;
using System.Linq;
using DominaCloud.Fragments;

namespace DominaCloud
{
    public class SettingsIOTOptionsFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// setGroupModeTitle writes to this label from OnResume as well as from the view setup; it
        /// is null until OnCreateView has run.
        /// </summary>
        public TextView txt_group_mode;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
            setGroupModeTitle();
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {

            View view = inflater.Inflate(Resource.Layout.settings_options_layout, container, false);

            SwitchCompat expert = view.FindViewById<SwitchCompat>(Resource.Id.expert);
            SwitchCompat discard_webview = view.FindViewById<SwitchCompat>(Resource.Id.discard_webview);
            SwitchCompat debug = view.FindViewById<SwitchCompat>(Resource.Id.debug);

            SwitchCompat group_mode = view.FindViewById<SwitchCompat>(Resource.Id.group_mode);

            RelativeLayout GroupModeChoose = view.FindViewById<RelativeLayout>(Resource.Id.GroupModeChoose);
             txt_group_mode = view.FindViewById<TextView>(Resource.Id.txt_group_mode);

            setGroupModeTitle();

            TextView lbldebug = view.FindViewById<TextView>(Resource.Id.lbldebug);

            // Besides setting the label, this writes the current stored version back and saves it.
            setDebugWebviewTitle(lbldebug, GlobalValues.setWebviewVersion);



            // The switch states are set before any CheckedChange handler is attached, so this
            // first setup triggers no saves or dialogs.
            debug.Checked = (GlobalValues.setWebviewVersion != 0);
            expert.Checked = GlobalValues.expertMode;
            group_mode.Checked = (GlobalValues.groupMode != 0);
            GroupModeChoose.Visibility = (group_mode.Checked ? ViewStates.Visible : ViewStates.Gone);
            discard_webview.Checked = GlobalValues.discardWebview;

            group_mode.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
            {
                GroupModeChoose.Visibility = (group_mode.Checked ? ViewStates.Visible : ViewStates.Gone);
                // When on, group mode takes the JOLLY value of IOTGroupMode; when off it is 0,
                // which setGroupModeTitle shows as a dash.
                GlobalValues.groupMode = group_mode.Checked ? (int)IOTGroupMode.JOLLY:0;
                GlobalValues.saveOptions();
                setGroupModeTitle();
            };

            GroupModeChoose.Click += (object sender, EventArgs e) =>
            {
                // The extra named type carries 1. No result is read back here; OnResume refreshes
                // the label when this fragment comes back.
                Intent intent_key_value_select = new Intent(Activity, typeof(KeyValueSelectActivity));
                intent_key_value_select.PutExtra("type", 1);
                Activity.StartActivity(intent_key_value_select);
            };

            debug.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
            {
              
                // Setting debug.Checked from the dialog handlers fires this handler again. When
                // the switch already matches the stored version (on means a version above 0), the
                // handler returns, so those changes from code neither reopen the dialog nor reset
                // the version.
                bool debugIsActive = (GlobalValues.setWebviewVersion > 0 ) ;

                if (debugIsActive == debug.Checked) return;

                // Turning the switch on with no version stored opens a dialog that a tap outside
                // cannot close. One of its two buttons therefore always settles the switch and the
                // stored version.
                if (GlobalValues.setWebviewVersion == 0)
                {
                    AlertDialog diag = new AlertDialog.Builder(GlobalValues.mainVC).Create();
                    diag.SetCancelable(false);
                    diag.SetTitle(Activity.GetString(Resource.String.debug_webview));
                    diag.SetMessage(Activity.GetString(Resource.String.reset_password));
                    LinearLayout layout = new LinearLayout(Activity);
                    layout.Orientation = Orientation.Vertical;
                    EditText password = new EditText(GlobalValues.mainVC);
                    password.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
                    EditText id = new EditText(GlobalValues.mainVC);
                    // The second field takes the version number and uses the phone keypad.
                    id.InputType = Android.Text.InputTypes.ClassPhone;
                    password.SetHint(Resource.String.password);
                    id.SetHint(Resource.String.settedDebug);
                    layout.AddView(password);
                    layout.AddView(id);
                    password.LayoutParameters = new LinearLayout.LayoutParams(password.LayoutParameters) { LeftMargin = 10, RightMargin = 10 };
                    id.LayoutParameters = new LinearLayout.LayoutParams(password.LayoutParameters) { LeftMargin = 10, RightMargin = 10 };

                    diag.SetView(layout);

                    diag.SetButton(Activity.GetString(Resource.String.ok), (se, ev) =>
                    {
                        // With the matching password, the switch stays on only if the second field
                        // parses as an integer, and that number becomes the stored version: 7
                        // shows as v.007. If parsing fails, version is 0, the switch goes off and
                        // the label loses its suffix.
                        if (password.Text == "222222")
                        {
                            debug.Checked = int.TryParse(id.Text, out int version);
                            setDebugWebviewTitle(lbldebug, version);
                            Toast.MakeText(Activity, Resource.String.debug_enabled, ToastLength.Long).Show();
                        }
                        else
                        {
                            // A wrong password turns the switch back off and stores version 0.
                            debug.Checked = false;
                            setDebugWebviewTitle(lbldebug, 0);
                            Toast.MakeText(Activity, Resource.String.debug_wrong_password, ToastLength.Long).Show();
                        }
                    });

                    diag.SetButton2(Activity.GetString(Resource.String.cancel), (se, ev) =>
                    {
                        // Cancel undoes the user's toggle in the same way.
                        debug.Checked = false;
                        setDebugWebviewTitle(lbldebug, 0);
                    });
                    diag.Show();
                }
                else
                {

                    // The switch was turned off while a version was stored, so the version is
                    // cleared to 0 and saved.
                    setDebugWebviewTitle(lbldebug, 0);
                    Toast.MakeText(Activity, Resource.String.debug_enabled, ToastLength.Long).Show();
                }
            };

            expert.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
            {
                GlobalValues.expertMode = expert.Checked;
                GlobalValues.saveOptions();
            };

            discard_webview.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
            {
                GlobalValues.discardWebview = discard_webview.Checked;
                GlobalValues.saveOptions();
            };

            return view;
        }
        /// <summary>
        /// Stores the version in GlobalValues and saves it before setting the label, so every
        /// caller also persists the value. A positive version is padded to at least three digits: 7
        /// gives v.007, 42 gives v.042, and 1234 stays v.1234.
        /// </summary>
        public void setDebugWebviewTitle(TextView txt, int version)
        {
            GlobalValues.setWebviewVersion = version;
            GlobalValues.saveOptions();

            txt.Text = Activity.GetString(Resource.String.debug_webview);
            if (GlobalValues.setWebviewVersion > 0)
            {
               txt.Text+= " v."+GlobalValues.setWebviewVersion.ToString().PadLeft(3, '0');
            }
        }

        /// <summary>
        /// Shows a dash when group mode is 0. Otherwise it finds the supportedGroupModeIOT entry
        /// whose key is the mode number as text, and uses that entry's value, parsed as an integer,
        /// as a string resource id. First throws if no entry matches, and int.Parse throws if the
        /// value is not numeric.
        /// </summary>
        public void setGroupModeTitle()
        {
            txt_group_mode.Text = "-";
            if (GlobalValues.groupMode == 0) return;
            KeyValuePair<string, string> item = GlobalValues.supportedGroupModeIOT.First(x => x.Key == GlobalValues.groupMode.ToString());
            txt_group_mode.Text = GlobalValues.mainVC.Resources.GetString(int.Parse(item.Value));

        }
    }


}
