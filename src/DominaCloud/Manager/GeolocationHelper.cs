/*
 * Registers and removes geofences around the stored devices through the Play Services geofencing
 * client. startMonitoringAllRegions builds one 200 m circle per device, keyed by its MAC, and
 * submits them with a PendingIntent that targets GeofenceBroadcastReceiver.
 * stopMonitoringallRegions removes every geofence tied to that same PendingIntent. The client and
 * the PendingIntent are created lazily and cached in static fields, so both calls share them.
 */
using System;
using System.Collections.Generic;
using Android.Gms.Location;
using Xamarin.Essentials;
using System.Dynamic;
using System.Linq;
using Android.Gms.Maps;
using Android.OS;
using Android.Gms.Common.Apis;
using Android.Gms.Tasks;
using Android.App;
using Android.Content;

using Plugin.CurrentActivity;

namespace DominaCloud
{
	public static class GeolocationHelper
	{
        
        static Android.Gms.Location.GeofencingClient _mGeofencingClient;
        static Android.App.PendingIntent mGeofencePendingIntent;

        static Android.Gms.Location.GeofencingClient mGeofencingClient
        {
            get
            {
                if (_mGeofencingClient == null)
                {
                    // Created from the application context on first use and kept in the static
                    // field afterwards.
                    _mGeofencingClient = LocationServices.GetGeofencingClient(Android.App.Application.Context);
                }
                return _mGeofencingClient;
            }
        }

        private static GeofencingRequest getGeofencingRequest(List<IGeofence> mGeofencesList)
        {
            GeofencingRequest.Builder builder = new GeofencingRequest.Builder();
            // With the enter initial trigger, a device already inside a region fires an enter
            // transition as soon as the region is added.
            builder.SetInitialTrigger(GeofencingRequest.InitialTriggerEnter);
            builder.AddGeofences(mGeofencesList);            
            return builder.Build();
        }

        private static PendingIntent getGeofencePendingIntent()
        {
            // Reuse the PendingIntent if we already have it.
            if (mGeofencePendingIntent != null)
            {
                // Reusing one PendingIntent lets removal match what was added, since geofences are
                // removed by PendingIntent.
                return mGeofencePendingIntent;
            }
            else
            {
                Intent intent = new Intent(Android.App.Application.Context, typeof(GeofenceBroadcastReceiver));
                // Request code 0 with UpdateCurrent refers to the same broadcast every time it is
                // requested.
                mGeofencePendingIntent = PendingIntent.GetBroadcast(Android.App.Application.Context, 0, intent, PendingIntentFlags.UpdateCurrent);
                return mGeofencePendingIntent;
            }
        }

        public static void startMonitoringAllRegions(List<deviceInfo> devices)
        {
            System.Console.WriteLine("Checking for all regions to monitor...");
            try
            {
                List<IGeofence> mGeofencesList = new List<IGeofence>();
                 foreach (deviceInfo device in devices)
                {
                    // The request id is the MAC, which the job service sends back to the server;
                    // the circle has a 200 m radius and never expires.
                    mGeofencesList.Add(new Android.Gms.Location.GeofenceBuilder()
                      .SetRequestId(device.MACAddress)
                      .SetCircularRegion(
                               (double)device.Latitude,
                               (double)device.Longitude,
                              200f
                      ).SetExpirationDuration(Geofence.NeverExpire)
                        .SetTransitionTypes(Geofence.GeofenceTransitionEnter | Geofence.GeofenceTransitionExit)
                      .Build());
                }

                Android.Gms.Tasks.Task t = mGeofencingClient.AddGeofences(getGeofencingRequest(mGeofencesList), getGeofencePendingIntent());

                System.Console.WriteLine("Ready!");
            } catch {
                System.Console.WriteLine("Unable to add regions to monitoring");
            }
        }

        public static void stopMonitoringallRegions()
        {
            try {
                // Removes every geofence registered with the cached PendingIntent; errors are only
                // logged.
                mGeofencingClient.RemoveGeofences(getGeofencePendingIntent());
            } catch {
                System.Console.WriteLine("Unable to remove all regions from monitoring");
            }
        }
    }   
}
