/*
 * Lists the remote notifications held in GlobalValues.RemNotifications, newest first. setSource
 * builds a fresh NotificationsAdapter from that list each time and installs it on the UI thread.
 * The delete button empties the global list, asks the server to delete the notifications and calls
 * setSource again. NotificationsAdapter keeps its own sorted copy, so later changes to the global
 * list appear only after the next setSource.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using static Android.Provider.Settings;
using static AndroidX.RecyclerView.Widget.RecyclerView;


namespace DominaCloud
{
    public class NotificationsFragment : AndroidX.Fragment.App.Fragment
    {
        RecyclerView table;
        AndroidX.RecyclerView.Widget.LinearLayoutManager mLayoutManager;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {

            View view = inflater.Inflate(Resource.Layout.notifications, container, false);

            table = view.FindViewById<RecyclerView>(Resource.Id.recyclerViewNotificationsList);
            Button delete = view.FindViewById<Button>(Resource.Id.btnNotificationsDelete);
            mLayoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(this.Activity);

            delete.Click += delegate
            {
                // The global list is replaced before the server call, so the rebuilt table is
                // empty whatever that call does.
                GlobalValues.RemNotifications = new List<remoteNotification>();
                GlobalValues.mainVC.showLoadingOverlay(true);

                ConnectionSupport.DeleteRemoteNotifications();

                setSource();

                GlobalValues.mainVC.showLoadingOverlay(false);
            };

            setSource();

            return view;
        }

        public void setSource()
        {
            // A null list leaves the table as it was.
            if (GlobalValues.RemNotifications != null)
            {
                var mAdapter = new NotificationsAdapter(GlobalValues.RemNotifications);

                // Checked after the adapter is built; a detached fragment gets no UI update.
                if (Activity == null)
                    return;

                this.Activity.RunOnUiThread(() =>
                {
                    // The observer only forwards OnChanged to the base class.
                    mAdapter.RegisterAdapterDataObserver(new MyDataSetObserver());
                    table.SetAdapter(mAdapter);
                    table.SetLayoutManager(mLayoutManager);
                });
            }
        }
    }

    public class NotificationsViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView Date { get; private set; }
        public TextView Body { get; private set; }
        public ImageView ImgRead { get; private set; }
        public remoteNotification notification;

        public NotificationsViewHolder(View itemView) : base(itemView)
        {
            // Locate and cache view references:
            Body = itemView.FindViewById<TextView>(Resource.Id.notif_body);
            Date = itemView.FindViewById<TextView>(Resource.Id.notif_date);
            ImgRead = base.ItemView.FindViewById<ImageView>(Resource.Id.ivNotificationUnread);
        }
    }

    public class NotificationsAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
    {
        public List<remoteNotification> notifications;

        public NotificationsAdapter(List<remoteNotification> items)
        {
            // Keeps a sorted copy, newest first: notifications dated the 1st, 3rd and 2nd become
            // 3rd, 2nd, 1st.
            notifications = items.OrderByDescending(x => x.NotifDate).ToList();
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.notifications_item, parent, false);
            return new NotificationsViewHolder(itemView);
        }


        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var Item = notifications[position];

            NotificationsViewHolder vh = holder as NotificationsViewHolder;

            // Only Letto equal to "1" counts as read. Invisible hides the marker but keeps its
            // space; any other value, null included, shows it.
            vh.ImgRead.Visibility = Item.Letto == "1" ? ViewStates.Invisible : ViewStates.Visible;

            vh.Body.Text = Item.TestoNotifica;
            vh.Date.Text = Item.NotifDate.ToString();

        }


        public override int ItemCount
        {
            // Counts the adapter's sorted copy, not the global list.
            get { return notifications.Count; }
        }

    }

    public class MyDataSetObserver : RecyclerView.AdapterDataObserver
    {
        public override void OnChanged()
        {
            base.OnChanged();
        }


    }
}
