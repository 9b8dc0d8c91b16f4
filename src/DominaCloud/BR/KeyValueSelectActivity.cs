/*
 * Hosts the pick-one list screen backed by KeyValueAdapter and closes as soon as an item is
 * chosen. The caller passes the list kind in the "type" extra, which defaults to 0 when absent.
 * The menu icon shows logout or login depending on the login state.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace DominaCloud
{
    [Activity(Label = "KeyValueSelectActivity", Exported = false, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustNothing)]
    public class KeyValueSelectActivity : Activity
    {
        int type; //0=lingua - 1=gruppo iot
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.key_value_select);
            var list = FindViewById<ListView>(Resource.Id.listFiles);

            type = Intent.GetIntExtra("type", 0);

            var btnMenu = FindViewById<ImageView>(Resource.Id.btnMenu);
            if (GlobalValues.loggedIn)
            {
                btnMenu.SetImageDrawable(this.Resources.GetDrawable(Resource.Drawable.ic_menu_logout));
            }
            else
            {
                btnMenu.SetImageDrawable(this.Resources.GetDrawable(Resource.Drawable.ic_menu_login));
            }

            var adapterS = new KeyValueAdapter(type, this);
            list.Adapter = adapterS;
            // The adapter raises ItemSelected only after saving the choice, so finishing here
            // returns to a caller whose setting is already stored.
            adapterS.ItemSelected += delegate (object parent, System.EventArgs args)
            {
                Finish();
            };
        }
    }
}
