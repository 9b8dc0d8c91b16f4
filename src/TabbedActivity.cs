/*
 * Hosts the app's bottom tab bar and swaps one fragment into the content frame per tab, keeping
 * each tab's fragment instance in GlobalValues so that later visits reuse it. OnCreate creates a
 * notification channel, scans Wi-Fi or asks for location and storage permissions depending on a
 * stored flag, inflates the layout, wires the header buttons and attaches the bottom bar. The
 * `fragment` field is the shared state here: the header button handlers, updateCurrentFragment and
 * LoadFragment all act on its runtime type. Public methods show or hide the loading overlay, the
 * unread badge and the back button, several of them through RunOnUiThread so they can be called
 * off the UI thread. A permission result always triggers a Wi-Fi scan and stores the flag that the
 * next OnCreate checks.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net.Wifi;
using Android.OS;
using Android.Widget;
using BottomNavigationBar;
using BottomNavigationBar.Listeners;
using System;
using System.Linq;
using NetworkLocation.Utility;
using Android.Runtime;
using Android.Locations;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using DominaCloud.Fragments;
using Android.Views;
using Android.Views.InputMethods;
using System.Threading.Tasks;
using Android.Graphics;
 

namespace DominaCloud
{
    /// <summary>
    /// Launcher activity, locked to portrait, with the SingleTask launch mode.
    /// </summary>
    [Activity(Label = "@string/app_name",
        Theme = "@style/MainLightTheme",
        LaunchMode = LaunchMode.SingleTask,
        ScreenOrientation = ScreenOrientation.Portrait,
        MainLauncher = true)]
    public class TabbedActivity : FragmentActivity, IOnMenuTabClickListener,AddressBookInterface
    {
        const int RequestLocationId = 0;

        /// <summary>
        /// The fragment most recently placed into the content frame by LoadFragment. It stays null
        /// until the first tab load, and the header button handlers only act when it has the
        /// expected type.
        /// </summary>
        AndroidX.Fragment.App.Fragment fragment;

        public BottomBar _bottomBar;
        private BottomBarBadge notificationsBadge;

        private ImageView semaphore;
        private ImageButton back;
        /// <summary>
        /// Header buttons start hidden. LoadFragment and ShowNuovoImpianto show the one that
        /// belongs to the current tab.
        /// </summary>
        private Button btnOrdina, btnNuovoImpianto, btnSearchImpianto;
        public FrameLayout loadingOverlay,loadingOverlay2;
        private TextView loadingMessage;
        private ProgressBar progressHorizontal;
        private Button cancelButton;
        /// <summary>
        /// Item count reported through hasItem.
        /// </summary>
        public int numberOfItems = 0;

        private RelativeLayout navBar;
        private LinearLayout main;
        private RelativeLayout splash;

        /// <summary>
        /// When set, the next OnResume selects the first tab and clears the flag, so the jump
        /// happens once.
        /// </summary>
        public Boolean reset = false;

        /// <summary>
        /// Flipped by the Ordina button and passed to AddressBookFragment.EnableOrder. It also
        /// decides whether the button reads "Salva" or "Ordina".
        /// </summary>
        public  Boolean reorder = false;
      

        public const string NOTIFICATION_CHANNEL = "it.example.solbelio";

        /// <summary>
        /// Helper that is asked to scan Wi-Fi networks once location permission is settled.
        /// </summary>
        private Wifi wifi_ssid;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // KeepScreenOn keeps the display awake while this activity's window is visible.
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            wifi_ssid = new Wifi(this);

            bool intentIsRestarting = false;
            // restartActivity sets "restarted" to 1. A nonzero value skips the channel setup and
            // later selects the tab at position 4.
            if (Intent.GetIntExtra("restarted", 0) != 0) {
                //just restarted because of unsupported permission
                intentIsRestarting = true;
            } else {
                //normal start-up
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // Notification channels exist only from API 26 (O), so this block is guarded
                    // by the SDK check.
                    string name = "SolbeLio";
                    var importance = NotificationImportance.High;
                    NotificationChannel mChannel = new NotificationChannel(TabbedActivity.NOTIFICATION_CHANNEL, name, importance);
                    mChannel.EnableVibration(true);
                    mChannel.LockscreenVisibility = NotificationVisibility.Public;
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
                    notificationManager.CreateNotificationChannel(mChannel);

                    var notification = new Notification.Builder(ApplicationContext, "SolbeLio")
                        .SetContentTitle("SolbeLio")
                        .SetContentText("test");
                    notification.SetChannelId("SolbeLio");
                }
            }
            // The scan runs directly only when an earlier permission result has stored the flag
            // and fine location is granted. Otherwise every permission in PermissionsAll is
            // checked and, if any is missing, all are requested together. If the flag is unset but
            // every permission is already granted, neither a request nor a scan happens here.
            if (checkPermissionFirstTime() && ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessFineLocation) == Permission.Granted)
            {
                wifi_ssid.GetWifiNetworks();
            }
            else
            { 
                bool allPermissionsGranted = true;
                foreach (string permission in PermissionsAll)
                {
                    if (ContextCompat.CheckSelfPermission(this, permission) != Permission.Granted)
                    {
                        allPermissionsGranted = false;
                    }
                }
                if (!allPermissionsGranted)
                {
                    // The request is asynchronous. The answer arrives in
                    // OnRequestPermissionsResult with PERMISSION_DETECT as the request code.
                    ActivityCompat.RequestPermissions(this, PermissionsAll, PERMISSION_DETECT);
                }
            }

            // Dividing pixels by density gives density-independent pixels. For example, 1080 px at
            // density 2.75 gives about 392.7.
            GlobalValues.displayWidth = Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density;

            SetContentView(Resource.Layout.Main);
            main = FindViewById<LinearLayout>(Resource.Id.main);
            splash = FindViewById<RelativeLayout>(Resource.Id.splash);
            
            // showSplash is cleared just before the test, so the else branch runs and main is
            // shown at once. The other branch would hide main for 2 seconds on a background task.
            GlobalValues.showSplash = false;

            if (GlobalValues.showSplash)
            {
                GlobalValues.showSplash = false;
                main.Visibility = ViewStates.Gone;
                splash.Visibility = ViewStates.Visible;
                // The sleep runs off the UI thread so the splash can draw. The visibility changes
                // go back through RunOnUiThread because views must be changed on the UI thread.
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(2000);
                    RunOnUiThread(() => { main.Visibility = ViewStates.Visible; splash.Visibility = ViewStates.Gone; });
                });
            }
            else
            {
                main.Visibility = ViewStates.Visible;
                splash.Visibility = ViewStates.Gone;
            }
            

            // Stored as the shared reference to this activity; ErrorePermessi uses it as the toast
            // context.
            GlobalValues.mainVC = this;

            navBar = FindViewById<RelativeLayout>(Resource.Id.bottombar);
            semaphore = FindViewById<ImageView>(Resource.Id.semaphore);
            back = FindViewById<ImageButton>(Resource.Id.backbtn);
            back.Visibility = ViewStates.Gone;
            // The on-screen back button goes through OnBackPressed, so wizard steps and
            // confirmation screens get the same handling as the hardware back key.
            back.Click += delegate
            {
                OnBackPressed();
            };

            btnOrdina = FindViewById<Button>(Resource.Id.ordina);
            btnOrdina.Visibility = ViewStates.Gone;
            // Each click on the address book tab flips ordering. The first click enables it and
            // relabels the button "Salva", and the next click disables it and restores "Ordina".
            btnOrdina.Click += delegate
            {
                if (fragment is AddressBookFragment)
                {
                    reorder = !reorder;
                    ((AddressBookFragment)fragment).EnableOrder(reorder);
                    if (reorder)
                        btnOrdina.Text = "Salva";
                    else
                        btnOrdina.Text = "Ordina";
                }
            };

            btnNuovoImpianto = FindViewById<Button>(Resource.Id.nuovoimpianto);
            btnNuovoImpianto.Visibility = ViewStates.Gone;
            btnNuovoImpianto.Click += delegate
            { 
                    if (fragment is AddressBookFragment)
                    {
                    ((AddressBookFragment)fragment).NuovoImpianto();
                }
            };

            btnSearchImpianto = FindViewById<Button>(Resource.Id.searchimpianto);
            btnSearchImpianto.Visibility = ViewStates.Gone;
            btnSearchImpianto.Click += delegate
            {
                if (fragment is WiFiFragment)
                {
                    ((WiFiFragment)fragment).SearchIOT();
                }
            };


            var content = FindViewById<FrameLayout>(Resource.Id.content);
            loadingOverlay = FindViewById<FrameLayout>(Resource.Id.loadingOverlay);
            loadingOverlay2 = FindViewById<FrameLayout>(Resource.Id.loadingOverlay2);
            loadingMessage = FindViewById<TextView>(Resource.Id.loadingMessage);
            // Max is 100, so the percentages passed to SetOverlayText map directly to the fill
            // level.
            progressHorizontal = FindViewById<ProgressBar>(Resource.Id.progressBarVertical);
            progressHorizontal.Max = 100;
            // A Multiply color filter tints the progress drawable green.
            progressHorizontal.ProgressDrawable.SetColorFilter(Android.Graphics.Color.Green, Android.Graphics.PorterDuff.Mode.Multiply);

            ConnectionSupport.OpenFavourite();
            cancelButton = FindViewById<Button>(Resource.Id.cancelButton);
            // The cancel button starts hidden and is handed out through GetCancelButton.
            cancelButton.Visibility = ViewStates.Gone;

            _bottomBar = BottomBar.Attach(content, savedInstanceState);
            _bottomBar.NoTabletGoodness(); 
            _bottomBar.UseDarkThemeWithAlpha(true);
            _bottomBar.UseFixedMode();
            _bottomBar.SetItems(Resource.Menu.bottombar_menu);

            // Position 4 is selected after a restart and position 3 when the user is not logged
            // in. Otherwise the bar keeps its default selection.
            if (intentIsRestarting)
                _bottomBar.SelectTabAtPosition(4, false);
            else if(!GlobalValues.loggedIn)
                _bottomBar.SelectTabAtPosition(3, false);

            // Tab selections reported through this listener reach OnMenuTabSelected and therefore
            // LoadFragment.
            _bottomBar.SetOnMenuTabClickListener(this);

           
            _bottomBar.SetActiveTabColor("#FFFFFF");
            _bottomBar.Elevation = 2;
            _bottomBar.SetTextAppearance(Resource.Style.text_style);

            

            // The red badge sits on tab index 1 and starts at 0. setBadge only acts on index 1,
            // which matches this badge.
            notificationsBadge = _bottomBar.MakeBadgeForTabAt(1, "#FF0000", 0);
            // The semaphore image shows green or red according to GlobalValues.loggedIn.
            setLoggedinBadge();
        }


        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Permissions that OnCreate checks one by one and requests together in a single call.
        /// </summary>
        readonly string[] PermissionsAll =
        {
            Manifest.Permission.AccessCoarseLocation,
            Manifest.Permission.AccessFineLocation,
            Manifest.Permission.WriteExternalStorage,
            Manifest.Permission.ReadExternalStorage
        };
        private static readonly int PERMISSION_DETECT = 2;
        /// <summary>
        /// Returns true only after setPermissionFirstTime has stored the flag, that is after a
        /// permission result has been handled. A missing key reads as false.
        /// </summary>
        protected bool checkPermissionFirstTime()
        {
            ISharedPreferences preferences = Application.Context.GetSharedPreferences("MyAppPermission", FileCreationMode.Private);
            var isRequestPermissionFirstTime = preferences.GetBoolean("IsRequestPermissionFirstTime", false);
            return isRequestPermissionFirstTime;
        }
        protected void setPermissionFirstTime() {
            ISharedPreferences preferences = Application.Context.GetSharedPreferences("MyAppPermission", FileCreationMode.Private);
            var editor = preferences.Edit();
            editor.PutBoolean("IsRequestPermissionFirstTime", true);
            // Commit writes synchronously and returns whether the write succeeded, and that result
            // is ignored here.
            editor.Commit();
        }

        public void setLoggedinBadge()
        {
            if (GlobalValues.loggedIn)
                semaphore.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.semaphoreGREEN));
            else
                semaphore.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.semaphoreRED));
        }

        /// <summary>
        /// Marshals to the UI thread so that background callers can toggle the overlay.
        /// </summary>
        public void showLoadingOverlay(bool show)
        {
            RunOnUiThread(() => loadingOverlay.Visibility = (show ? ViewStates.Visible : ViewStates.Gone));
        }
        
        /// <summary>
        /// The default of -1, or any negative value, hides the bar and resets it to 0. A value of 0
        /// or more shows the bar: with Max 100, a value of 45 fills 45%, and ProgressBar clamps
        /// values above Max.
        /// </summary>
        public void SetOverlayText(String text, int percentage = -1)
        {
            RunOnUiThread(() =>
            {
                loadingMessage.Text = text;
                if (percentage >= 0)
                {
                    progressHorizontal.Visibility = ViewStates.Visible;
                    progressHorizontal.Progress = percentage;
                }
                else
                {
                    progressHorizontal.Visibility = ViewStates.Gone;
                    progressHorizontal.Progress = 0;
                }
            });
        }

        public Button GetCancelButton()
        {
            return cancelButton;
        }

        /// <summary>
        /// Starts a fresh TabbedActivity with "restarted" set to 1 and finishes this one. The new
        /// OnCreate then skips the channel setup and selects tab position 4.
        /// </summary>
        public void restartActivity() {
            var intent = new Intent(this, typeof(TabbedActivity));
            intent.PutExtra("restarted", 1);
            StartActivity(intent);
            Finish();
        }

        /// <summary>
        /// grantResults is read by index in step with permissions. Any denial shows the error
        /// toast. For a request code other than PERMISSION_DETECT the flag stays true, so no toast
        /// is shown.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            bool allPermissionsGranted = true;
            if (requestCode == PERMISSION_DETECT)
            {
                int j = 0;
                foreach (string permission in permissions)
                {
                    if (grantResults[j] == Permission.Granted)
                    {
                        Console.WriteLine("permission granted");
                    }
                    else
                        allPermissionsGranted = false;
                    j++;
                }
            }
            if (!allPermissionsGranted)
            {
                ErrorePermessi();
            }
            // The scan and the stored flag happen whatever the outcome, so the next OnCreate scans
            // directly if fine location ended up granted.
            wifi_ssid.GetWifiNetworks();
            setPermissionFirstTime();
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        
        /// <summary>
        /// The toast is posted on the UI thread and uses GlobalValues.mainVC as its context.
        /// </summary>
        private void ErrorePermessi()
        {
            RunOnUiThread(() =>
            {
                        Toast.MakeText(GlobalValues.mainVC, Resource.String.wifilocationerrore, ToastLength.Short).Show();
                    });
        }
      


        protected override void OnResume()
        {
            base.OnResume();
            if (reset)
            {
                reset = false;
                _bottomBar.SelectTabAtPosition(0, false);
            }
            // On each resume the address book list is refreshed if it is current, and the unread
            // badge is recounted.
            updateCurrentFragment();
            setNotificationsBadge();
        }

        /// <summary>
        /// Show number of new message on tab bottom.
        /// </summary>
        public void setNotificationsBadge()
        {
            // Unread means Letto is not "1". For example, 5 notifications with 2 marked "1" give a
            // badge of 3. A null or empty list gives 0, which hides the badge.
            if (GlobalValues.RemNotifications != null && GlobalValues.RemNotifications.Count > 0)
            {
                int noread = GlobalValues.RemNotifications.Count(x => x.Letto != "1");
                if (noread == 0)
                    setBadge(1, 0);
                else
                    setBadge(1, noread);
            }
            else
                setBadge(1, 0);
        }

        /// <summary>
        /// Only index 1 is handled, and any other index does nothing. A nonzero count shows the
        /// badge and lets it reappear after its tab is left, while zero hides it.
        /// </summary>
        public void setBadge(int index, int value)
        {
            RunOnUiThread(() =>
            {
                if (index == 1)
                {
                    notificationsBadge.Count = value;
                    if (value != 0)
                    {
                        notificationsBadge.Show(true);
                        notificationsBadge.AutoShowAfterUnSelection = true;
                    }
                    else
                    {
                        notificationsBadge.Hide(true);
                        notificationsBadge.AutoShowAfterUnSelection = false;
                    }
                }
            });

        }

        public void OnMenuTabSelected(int menuItemId)
        {
            LoadFragment(menuItemId);
        }

        /// <summary>
        /// Selecting the tab again does nothing, so the current fragment is not reloaded.
        /// </summary>
        public void OnMenuTabReSelected(int menuItemId)
        {
            
        }

        public void updateCurrentFragment()
        {
            // Only AddressBookFragment is refreshed; updateTableSource receives null.
            if(fragment is AddressBookFragment)
            {
                ((AddressBookFragment)fragment).updateTableSource(null);
            }
        }

        public void LoadFragment(int id)
        {
            AndroidX.Fragment.App.Fragment oldFragment = fragment;
            // Leaving the notifications tab for another marks every notification whose Letto is
            // "0" as "1" locally. It then calls ConnectionSupport.SetNotificationsRead and
            // GlobalValues.getNotifications.
            if (fragment is NotificationsFragment && id!= Resource.Id.tab_notifications) {
                //find unread notification
                if (GlobalValues.RemNotifications != null)
                {
                    var unread = GlobalValues.RemNotifications.Where(x => x.Letto == "0");
                    foreach (var not in unread)
                        not.Letto = "1";
                    ConnectionSupport.SetNotificationsRead();
                    GlobalValues.getNotifications();
                }
            }
            

            // Every header button is hidden, the back button is swapped for the semaphore, and the
            // back stack is popped before the new tab is chosen. Each case below then re-shows
            // only its own button.
            btnOrdina.Visibility = ViewStates.Gone;
            btnNuovoImpianto.Visibility = ViewStates.Gone;
            btnSearchImpianto.Visibility = ViewStates.Gone;
            ShowBack(false);
            ClearBackStack();
            // Each tab reuses one instance stored in GlobalValues and creates it on the first
            // visit. An id that matches no case leaves `fragment` unchanged.
            switch (id)
            {
                case Resource.Id.tab_impianti:
                    if (GlobalValues.addressBookFragment == null)
                        GlobalValues.addressBookFragment = new AddressBookFragment();
                    fragment = GlobalValues.addressBookFragment;
                    // Registers this activity as the fragment's callback, through which hasItem
                    // can report the item count.
                    GlobalValues.addressBookFragment.setAddressBookCallback(this);
                    // VisibilityBtnOrdina always hides Ordina, so only the Nuovo impianto button
                    // shows on this tab.
                    VisibilityBtnOrdina();
                    btnNuovoImpianto.Visibility = ViewStates.Visible;
                    break;
                case Resource.Id.tab_notifications:
                    if (GlobalValues.notificationsFragment == null)
                        GlobalValues.notificationsFragment = new NotificationsFragment();
                    fragment = GlobalValues.notificationsFragment;
                    break;
                case Resource.Id.tab_wifi:
                    if (GlobalValues.wififragment == null)
                        GlobalValues.wififragment = new WiFiFragment();
                    fragment = GlobalValues.wififragment;
                    btnSearchImpianto.Visibility = ViewStates.Visible;
                    break;
                case Resource.Id.tab_account:
                    if (GlobalValues.accountfragment == null)
                        GlobalValues.accountfragment = new AccountFragment();
                    fragment = GlobalValues.accountfragment;
                    break;
                case Resource.Id.tab_settings:
                    if (GlobalValues.settingsFragment == null)
                        GlobalValues.settingsFragment = new SettingsFragment();
                    fragment = GlobalValues.settingsFragment;
                    break;
            }
            // `fragment` is null here only if no tab has ever been loaded and the id matched no
            // case.
            if (fragment == null)
                return;
            // Replace is done without AddToBackStack, so the back key does not undo a tab switch.
            SupportFragmentManager.BeginTransaction()
                         .Replace(Resource.Id.content, fragment)
                         .SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade)
                         .Commit();
            // The refresh acts on the newly chosen `fragment` and is skipped on the very first
            // load.
            if (oldFragment != null)
            {
                updateCurrentFragment();
            }
        }

        /// <summary>
        /// Stores the count and then re-applies the Ordina visibility.
        /// </summary>
        public void hasItem(int numberOfItems)
        {
            this.numberOfItems = numberOfItems;
            VisibilityBtnOrdina();
        }
        
        public void VisibilityBtnOrdina()
        {
            btnOrdina.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Exactly one of the semaphore and the back button is visible after each call.
        /// </summary>
        public void ShowBack(bool show)
        {
            if (show)
            {
                semaphore.Visibility = ViewStates.Gone;
                back.Visibility = ViewStates.Visible;
            }
            else
            {
                semaphore.Visibility = ViewStates.Visible;
                back.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Checks the fragment actually in the content frame, found by FindFragmentById, rather
        /// than the `fragment` field. This way a screen pushed on top of the tab fragment is seen.
        /// </summary>
        public void ShowNuovoImpianto()
        {
            btnNuovoImpianto.Visibility = ViewStates.Gone;
            btnSearchImpianto.Visibility = ViewStates.Gone;
            var frag = framentVisibileTag();
            if (frag is AddressBookFragment)
            {
                btnNuovoImpianto.Visibility = ViewStates.Visible;
            }
            if (frag is WiFiFragment)
            {
                btnSearchImpianto.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// The count is read once and that many pops are queued. PopBackStack is asynchronous, so
        /// each call only schedules one pop.
        /// </summary>
        public void ClearBackStack()
        {
            var count = SupportFragmentManager.BackStackEntryCount;
            for (int i = 0; i < count; ++i)
            {
                SupportFragmentManager.PopBackStack();
            }
        }

        /// <summary>
        /// Wizards step back one step until canClose allows the default behaviour. Confirmation
        /// screens pop the whole back stack instead of a single entry. Every other screen gets the
        /// default back handling.
        /// </summary>
        public override void OnBackPressed()
        {
            var frag = framentVisibileTag();
            if (frag is WizardIOT)
            {
                var f = (WizardIOT)frag;
                if (f.canClose)
                    base.OnBackPressed();
                else
                    f.GotoPrevStep();
            }
            else if (frag is WizardRouterIOT)
            {
                var f = (WizardRouterIOT)frag;
                if (f.canClose)
                    base.OnBackPressed();
                else
                    f.GotoPrevStep();
            }
            else if (frag is NuovoImpiantoConfermaFragment)
            {
                ClearBackStack();
            }
            else if (frag is AccountNuovoConfermaFragment)
            {
                ClearBackStack();
            }
            else
                base.OnBackPressed();
        }

        private AndroidX.Fragment.App.Fragment framentVisibileTag()
        {
            return SupportFragmentManager.FindFragmentById(Resource.Id.content);
        }

        /// <summary>
        /// Hides the soft keyboard for the focused view, and does nothing when no view has focus.
        /// </summary>
        public void DismissKeyboard()
        {
            var view = CurrentFocus;
            if (view != null)
            {
                var imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            }
        }

    }
    

}
