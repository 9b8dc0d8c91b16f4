/*
 * Receives geofence transition broadcasts from the PendingIntent registered in GeolocationHelper
 * and passes each intent unchanged to the job service for background handling.
 */
using Android.App;
using Android.Content;
using Android.Gms.Location;
using Android.OS;
using Android.Runtime;

namespace DominaCloud
{
    [BroadcastReceiver(Exported = false, Enabled = true, Name = "it.ave.solbelio.GeofenceBroadcastReceiver")]
    public class GeofenceBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            GeofenceTransitionsJobIntentService.enqueueWork(context, intent);
        }
    }
}
