/*
 * Shows the geofencing log as a scrolling list. On creation it inflates the log layout, reads
 * every log line from AddressBookManager once, and binds them through a LogsAdapter to a
 * RecyclerView with a vertical LinearLayoutManager, so the list reflects the log only as it was at
 * creation time.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using System.Collections.Generic;

namespace DominaCloud
{
	[Activity(Label = "SolbeLio",
		Exported = false,
		Theme = "@style/DominaCloudTheme.NoActionBar",
		ScreenOrientation = ScreenOrientation.Portrait)]
    public class LogViewerActivity : Activity
    {
        LinearLayoutManager mLayoutManager;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_log_viewer);

            RecyclerView mRecyclerView = FindViewById<RecyclerView>(Resource.Id.lv_log);

            List<string> lines = AddressBookManager.GetGeoFencingLog();

			mLayoutManager = new LinearLayoutManager(this);
            mRecyclerView.SetLayoutManager(mLayoutManager);

			LogsAdapter adapter = new LogsAdapter(lines);
            mRecyclerView.SetAdapter(adapter);
        }
    }
}
