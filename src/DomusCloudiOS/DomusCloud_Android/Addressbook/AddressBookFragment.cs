/*
 * Shows the user's systems in a swipe-to-refresh list and keeps that list in step with the remote
 * account and the locally stored IOT devices. When the view is created, and on each swipe, a
 * background task reads the stored address book and, if online, calls updateTableSource. That
 * method merges the remote list into locAB by Impianto and saves the merged entries. It then lets
 * loadLocalIOT append local IOT devices and hands off to reloadList. reloadList copies locAB into
 * GlobalValues.ramDevices and, on the UI thread, passes the non-pending entries to UpdateAdapter,
 * which refills the list the adapter holds. Drag reordering works only after EnableOrder(true),
 * and setAddressBookCallback must have run before UpdateAdapter, which calls the callback without
 * a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using DominaCloud.Fragments;
using dominacloud_ios.ServiceClasses;
using Google.Android.Material.Dialog;
using Java.Net;
using Polly;


namespace DominaCloud
{
    public class AddressBookFragment : AndroidX.Fragment.App.Fragment, IOnStartDragListener, IOnDeviceIOTItemListener
    {
        private AndroidX.RecyclerView.Widget.RecyclerView table;
        private AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout refresher;
        private AndroidX.RecyclerView.Widget.LinearLayoutManager mLayoutManager;
        private TextView emptystate;
        private TextView invitationsPanel;
        /// <summary>
        /// Working copy of the address book; background tasks replace and extend it, and reloadList
        /// publishes it.
        /// </summary>
        private List<deviceInfo> locAB;

        /// <summary>
        /// Same list instance handed to AddressBookRVAdapter; UpdateAdapter clears and refills it
        /// in place, so the adapter sees the new rows without being recreated.
        /// </summary>
        private List<deviceInfo> locAdapter;
        private ItemTouchHelper _mItemTouchHelper;
        private AddressBookRVAdapter resourceAdapter;
        /// <summary>
        /// Set by EnableOrder; OnStartDrag starts a drag only while it is true.
        /// </summary>
        private bool enableReorder = false;
        AddressBookInterface _adBookCallback;


        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.addressbook, container, false);
            table = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.recyclerViewDeviceList);
            emptystate = view.FindViewById<TextView>(Resource.Id.vuotoList);
            invitationsPanel = view.FindViewById<TextView>(Resource.Id.tvInviti);
            invitationsPanel.Text = this.Resources.GetString(Resource.String.inviti_istruzioni);
            refresher = view.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.refresher);
            emptystate.Visibility = ViewStates.Gone;
            mLayoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(Activity);

            locAdapter = new List<deviceInfo>();
            resourceAdapter = new AddressBookRVAdapter(locAdapter, this, this);

            // The touch helper is built here but stays detached until EnableOrder(true) attaches
            // it to the table.
            AndroidX.RecyclerView.Widget.ItemTouchHelper.Callback callback = new SimpleItemTouchHelperCallback(resourceAdapter);
            _mItemTouchHelper = new AndroidX.RecyclerView.Widget.ItemTouchHelper(callback);

            table.SetAdapter(resourceAdapter);

            // Swipe refresh: the load runs off the UI thread, and the spinner is stopped on the UI
            // thread once the load finishes, whether or not the device was online.
            refresher.Refresh += delegate
            {

                _ = Task.Factory.StartNew(() =>
                  {
                      locAB = AddressBookManager.GetAddressBook();
                      // When offline, only a toast appears and the table is left as it was,
                      // although locAB already holds the freshly read book.
                      if (new ReachabilityHelper().isOnline)
                      {
                          updateTableSource();
                      }
                      else
                      {
                          Activity?.RunOnUiThread(() => Toast.MakeText(Activity, Resource.String.avm_err_devoffline, ToastLength.Short).Show());
                      }
                      Activity?.RunOnUiThread(() =>
                      {
                          refresher.Refreshing = false;
                      });
                  });
            };

            // Initial load when the view is created; it works like a swipe refresh but never
            // touches the spinner.
            _ = Task.Factory.StartNew(() =>
              {
                  locAB = AddressBookManager.GetAddressBook();
                  if (new ReachabilityHelper().isOnline)
                  {
                      updateTableSource();
                  }
                  else
                  {
                      Activity?.RunOnUiThread(() => Toast.MakeText(Activity, Resource.String.avm_err_devoffline, ToastLength.Short).Show());
                  }
              });

            // Opens a page on GlobalValues.connectionHost in the browser through an ACTION_VIEW
            // intent.
            invitationsPanel.Click += delegate
            {
                var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/listImpianti.php");
                var intent = new Intent(Intent.ActionView, uri);
                Activity.StartActivity(intent);
            };

            return view;
        }


        /// <summary>
        /// Rebuilds the list or, when devices are given, only shows them. It runs under a lock on
        /// GlobalValues.ramDevices, the same list reloadList clears and refills. The loading
        /// overlay is shown for the whole run, and the finally block hides it again on every exit,
        /// early returns included.
        /// </summary>
        public void updateTableSource(List<deviceInfo> devices = null)
        {
            if (Activity == null)
                return;

            GlobalValues.mainVC?.showLoadingOverlay(true);

            lock (GlobalValues.ramDevices)
            try
            {
                // A caller-supplied list skips all merging and saving and goes straight to the
                // adapter.
                if (devices != null && Activity != null)
                {
                    this.UpdateAdapter(devices);
                    return;
                }

                var impiantiList = new List<deviceInfo>();

                if (GlobalValues.loggedIn && Activity != null)
                {
                    try
                    {
                        locAB = AddressBookManager.GetAddressBook();

                        var remoteDevices = ConnectionSupport.getRemoteDevicesList();


                        // Remote entries are matched to local ones by Impianto. A match keeps its
                        // local object but takes the remote fields; a local IOT match keeps its
                        // own MAC unless the remote one is non-empty. An unmatched remote entry is
                        // appended as remote-only. Example: local A plus remote A and B gives A
                        // updated and B added.
                        foreach (deviceInfo dev in remoteDevices)
                        {
                            if (locAB.Any(x => x.Impianto == dev.Impianto))
                            {
                                var old_dev = locAB.First(x => x.Impianto == dev.Impianto);

                                old_dev.friendlyDesc = dev.friendlyDesc;
                                old_dev.LocalIpAddress = dev.LocalIpAddress;
                                old_dev.type = dev.type;
                                old_dev.Latitude = dev.Latitude;
                                old_dev.Longitude = dev.Longitude;
                                old_dev.canRemoteConnect = true;

                                old_dev.Status = dev.Status;
                                old_dev.GeoLocalization = dev.GeoLocalization;
                                old_dev.Notifications = dev.Notifications;
                                old_dev.isPending = dev.isPending;
                                old_dev.isMaster = dev.isMaster;
                                old_dev.slaves = dev.slaves;
                                old_dev.masters = dev.masters;

                                if (dev.type == DeviceType.Locale) // local iot
                                {
                                    if (dev.MACAddress != null && dev.MACAddress != "")
                                    {
                                        old_dev.MACAddress = dev.MACAddress;
                                    }
                                }
                            }
                            else
                            {
                                dev.canRemoteConnect = true;
                                dev.originallyLocal = false;
                                locAB.Add(dev);
                            }
                        }

                        // Only entries still on the remote list are saved; in the example above, a
                        // local C missing remotely stays in locAB for this run but is left out of
                        // impiantiList.
                        foreach (var di in locAB)
                        {
                            if (remoteDevices.Any(x => x.Impianto == di.Impianto))
                            {
                                impiantiList.Add(di);
                            }
                        }

                        // With an empty remote list impiantiList would also be empty, so skipping
                        // the save keeps the stored address book instead of wiping it.
                        if (remoteDevices.Count > 0)
                            AddressBookManager.SaveAddressBook(impiantiList);

                        loadLocalIOT();

                        // Region monitoring covers only entries with a non-zero latitude and
                        // longitude.
                        if (GlobalValues.enableGeoLoc)
                            GeolocationHelper.startMonitoringAllRegions(locAB.Where(x => x.Latitude != 0 && x.Longitude != 0).ToList());

                        reloadList();
                    }
                    catch (System.Exception)
                    {
                        // Any failure while fetching or merging shows the no-server toast and
                        // skips loadLocalIOT and reloadList, so the table keeps its previous rows.
                        Activity?.RunOnUiThread(() => Toast.MakeText(Activity, Resource.String.login_noserver, ToastLength.Short).Show());
                    }
                }
                else
                {
                    // When not logged in, the list is rebuilt from local IOT devices only.
                    locAB = new List<deviceInfo>();
                    loadLocalIOT();
                    reloadList();

                    if (locAB.Count > 0)
                    {
                        return;
                    }

                    // Reached only when nothing local was found; it runs after reloadList's UI
                    // update, so its text replaces the plain empty-list text.
                    this.Activity.RunOnUiThread(() =>
                    {
                        try
                        {
                            emptystate.Visibility = ViewStates.Visible;
                            emptystate.Text = this.Resources.GetString(Resource.String.rubrica_vuota_ma_loggati);
                        }
                        catch { }
                    });
                }
            }
            catch
            {
                // Any other error is logged and swallowed.
                System.Console.WriteLine("Errore non gestito nell'aggiornamento lista dispositivi");
            }
            finally
            {
                GlobalValues.mainVC?.showLoadingOverlay(false);
            }
        }

        /// <summary>
        /// Publishes locAB. Every entry goes into GlobalValues.ramDevices, pending ones included,
        /// while the table gets only non-pending entries. The invitations panel is shown exactly
        /// when at least one pending entry exists.
        /// </summary>
        public void reloadList()
        {

            GlobalValues.ramDevices.Clear();

            foreach (deviceInfo dev in locAB)
            {
                GlobalValues.ramDevices.Add(dev);
            }
            this.Activity.RunOnUiThread(() =>
            {
                UpdateAdapter(locAB.Where(x => x.isPending == false).ToList());

                if (locAB.Any(x => x.isPending))
                      invitationsPanel.Visibility = ViewStates.Visible;
                else
                      invitationsPanel.Visibility = ViewStates.Gone;

                // The empty message follows the adapter's device count rather than the size of
                // locAB.
                if (((AddressBookRVAdapter)table.GetAdapter()).devices.Count == 0)
                {
                    emptystate.Visibility = ViewStates.Visible;
                    emptystate.Text = this.Resources.GetString(Resource.String.rubrica_vuota);
                }
                else
                {
                    emptystate.Visibility = ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Links the IOT book to locAB by MAC address. Every entry is first marked not
        /// originallyLocal. An IOT entry whose RNMac matches an entry gives it its password, and
        /// sets the flag back when that entry has an Impianto. An unmatched IOT entry becomes a new
        /// Locale entry named after NomeImpianto or, failing that, the Ssid.
        /// </summary>
        public void loadLocalIOT()
        {
            bool saveIOT = false;

            foreach (deviceInfo dev in locAB)
            {
                dev.originallyLocal = false;
            }

            List<deviceInfoIOT> devicesToSave = new List<deviceInfoIOT>();
            List<deviceInfoIOT> iotbook_prev = AddressBookManager.GetIOTBook();

            foreach (deviceInfoIOT di in iotbook_prev.ToList())
            {
                if (locAB.Any(x => x.MACAddress == di.RNMac))
                {
                    // riattiviamo i dispositivi locali attivi
                    deviceInfo dev = locAB.First(x => x.MACAddress == di.RNMac);
                    if (dev.Impianto != null)
                        dev.originallyLocal = true;


                    dev.password = di.Pwd;
                    // The address book name wins: a differing name is written back into the IOT
                    // entry, and the IOT book is saved once after the loop.
                    if (dev.friendlyDesc != di.NomeImpianto)
                    {
                        di.NomeImpianto = dev.friendlyDesc;
                        saveIOT = true;
                    }
                }
                else
                {
                    deviceInfo dev = new deviceInfo();

                    dev.LocalIpAddress = di.IpAddress;
                    if (di.NomeImpianto != null)
                        dev.friendlyDesc = di.NomeImpianto;
                    else
                        dev.friendlyDesc = di.Ssid;
                    dev.originallyLocal = false;

                    dev.type = DeviceType.Locale;
                    dev.MACAddress = di.RNMac;
                    dev.password = di.Pwd;
                    // An unmatched device counts as remotely reachable only when its IOT entry has
                    // a router.
                    dev.canRemoteConnect = di.HasRouter;

                    locAB.Add(dev);

                    devicesToSave.Add(di);
                }

                // Sincronizzazione con Cloud
                if (GlobalValues.loggedIn)
                {
                    // Entries still flagged mustSendToCloud are uploaded in the background on
                    // every pass, whether they matched or not.
                    if (di.mustSendToCloud)
                    {
                        this.LoadIOTDataInCloud(di);
                    }
                }
            }

            if (saveIOT)
            {
                AddressBookManager.SaveIOTBook(iotbook_prev);
            }
        }

        /// <summary>
        /// Fire-and-forget upload. On success the IOT book is read again, and the entry with the
        /// same MeshID has mustSendToCloud cleared and saved, so later passes stop uploading it. On
        /// failure the flag stays set and the next loadLocalIOT pass sends it again.
        /// </summary>
        public void LoadIOTDataInCloud(deviceInfoIOT iot)
        {
            _ = Task.Run(async () =>
            {
                if (AveIOT.SaveIOTCloudData(iot))
                {
                    var iotlist = AddressBookManager.GetIOTBook();
                    deviceInfoIOT di = iotlist.Find(x => (x.MeshID ==iot.MeshID));
                    if (di != null)
                    {
                        di.mustSendToCloud = false;
                        AddressBookManager.SaveIOTBook(iotlist);
                    }
                }
            });
        }


        /// <summary>
        /// Replaces the container content with the new-system screen; the back-stack entry makes
        /// Back return here.
        /// </summary>
        public void NuovoImpianto()
        {
            AndroidX.Fragment.App.FragmentTransaction transaction = FragmentManager.BeginTransaction();
            NuovoImpiantoFragment fragment = new NuovoImpiantoFragment();
            transaction.Replace(Resource.Id.containerFragment, fragment);
            transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentOpen);
            transaction.AddToBackStack(null);
            transaction.Commit();
        }

        /// <summary>
        /// Refills the shared adapter list on the UI thread, sorted by friendlyDesc, so Office and
        /// Home become Home, Office. It first reports the count of the given list to the address
        /// book callback. It returns silently when the fragment is detached.
        /// </summary>
        public void UpdateAdapter(List<deviceInfo> new_devices)
        {
            if (Activity == null)
                return;

            Activity.RunOnUiThread(() =>
            {
                this._adBookCallback.hasItem(new_devices.Count);

                this.locAdapter.Clear();
                this.locAdapter.AddRange(new_devices.OrderBy(x => x.friendlyDesc).ToList());
                resourceAdapter.NotifyDataSetChanged();
                table.SetLayoutManager(mLayoutManager);
            });
        }

        /// <summary>
        /// Attaching the helper enables drag handling on the table; attaching null removes it.
        /// </summary>
        public void EnableOrder(bool order)
        {
            if (order)
                _mItemTouchHelper.AttachToRecyclerView(table);
            else
                _mItemTouchHelper.AttachToRecyclerView(null);

            enableReorder = order;
        }

        public void OnStartDrag(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder viewHolder)
        {
            if (enableReorder)
                _mItemTouchHelper.StartDrag(viewHolder);
        }

        public void setAddressBookCallback(AddressBookInterface callback)
        {
            _adBookCallback = callback;
        }

        /// <summary>
        /// Unlike the swipe handler, this runs updateTableSource on the calling thread, so both
        /// spinner changes are posted to the view's queue around the call.
        /// </summary>
        public void OnReloadData()
        {
            refresher.Post(() => refresher.Refreshing = true);

            this.updateTableSource();

            refresher.Post(() => { refresher.Refreshing = false; });
        }

        /// <summary>
        /// Opens the IOT settings screen for the chosen device, with a back-stack entry so Back
        /// returns here.
        /// </summary>
        public void OnOpenSettingIOT(deviceInfo deviceInfo)
        {
            AndroidX.Fragment.App.FragmentTransaction transaction = FragmentManager.BeginTransaction();
            SettingsIOTFragment fragment = new SettingsIOTFragment(deviceInfo);

            transaction.Replace(Resource.Id.containerFragment, fragment);
            transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentOpen);
            transaction.AddToBackStack(null);
            transaction.Commit();
        }

        /// <summary>
        /// Each time the fragment resumes, it calls ShowBack(false) and ShowNuovoImpianto on the
        /// main screen.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }
    }

}
