/*
 * Handles geofence transitions in the background as a JobIntentService. Intents queued by the
 * broadcast receiver reach OnHandleWork, which decodes the geofencing event. For an enter or exit
 * transition, it sends one gpsenter or gpsexit command per triggering geofence to the server,
 * identifying the device by the geofence request id and the user by the stored username.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Location;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;

namespace DominaCloud
{
    [Service(Exported = true, Name = "it.ave.solbelio.GeofenceTransitionsJobIntentService", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class GeofenceTransitionsJobIntentService : JobIntentService
    {
        /// <summary>
        /// JobIntentService requires the same job id for all work enqueued for this service class.
        /// </summary>
        static int JOB_ID = 573;

        static string TAG = "GeofenceTransitionsIS";

        static string CHANNEL_ID = "channel_01";

        public static void enqueueWork(Context context, Intent intent)
        {
            EnqueueWork(context, Java.Lang.Class.FromType(typeof(GeofenceTransitionsJobIntentService)), JOB_ID, intent);
        }

        protected override void OnHandleWork(Intent intent)
        {
            GeofencingEvent geofencingEvent = GeofencingEvent.FromIntent(intent);
            // A missing event, or one that reports an error, is logged and dropped.
            if (geofencingEvent == null || geofencingEvent.HasError)
            {
                System.Console.WriteLine("Errore, Orrore!");
                return;
            }

            int geofenceTransition = geofencingEvent.GeofenceTransition;
            if (geofenceTransition == Geofence.GeofenceTransitionEnter ||
                    geofenceTransition == Geofence.GeofenceTransitionExit)
            {
                IList<IGeofence> triggeringGeofences = geofencingEvent.TriggeringGeofences;
                var msg = "";

                if (geofenceTransition == Geofence.GeofenceTransitionEnter)
                    msg = "gpsenter";
                else
                    msg = "gpsexit";

                foreach(IGeofence igf in triggeringGeofences)
                {
                    // Each send runs on its own background task and is not awaited. The request id
                    // is the device MAC set in GeolocationHelper, and the server's reply is not
                    // used.
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("command", msg);
                        dic.Add("mac", igf.RequestId);
                        dic.Add("email", GlobalValues.username);

                        String res = GlobalValues.sendGetMessageToServer(dic);

                        System.Console.WriteLine("Message sent! "+msg+" "+igf.RequestId+" "+GlobalValues.username);
                    });
                }
            }
            else
            {
                // Other transitions, such as dwell, are only logged.
                System.Console.WriteLine("Errore Evento!");
            }
        }

    }
}
