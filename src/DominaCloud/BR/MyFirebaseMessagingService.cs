/*
 * Receives Firebase Cloud Messaging events. Each incoming message triggers a reload of the app's
 * notifications, and each new registration token is stored and, when allowed, sent on.
 */
using Android.App;
using Android.App.Usage;
using Android.Util;
using Firebase.Messaging;

namespace DominaCloud
{
    [Service(Exported = true), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public const string NOTIFICATION_CHANNEL = "it.ave.avecloud";
        const string TAG = "MyFirebaseMsgService";

        // The payload is only logged. Every message reloads notifications, and the notifications
        // fragment is refreshed only while it is attached to an activity.
        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);

            // Check if message contains a notification payload.
            if (message.GetNotification() != null)
            {
                Log.Debug(TAG, "Notification Message Body: " + message.GetNotification().Body);
            }

            GlobalValues.getNotifications();
            if (GlobalValues.notificationsFragment!=null && GlobalValues.notificationsFragment.Activity!=null)
            {
                GlobalValues.notificationsFragment.setSource();
            }
        }

        public override void OnNewToken(string refreshedToken)
        {
            SendRegistrationToServer(refreshedToken);
        }


        // The token is always stored, so it can be sent later. It is sent now only when the user
        // is logged in and notifications are enabled.
        void SendRegistrationToServer(string token)
        {
            GlobalValues.curToken = token;

            if (GlobalValues.loggedIn && GlobalValues.enableNotifications)
            {
                GlobalValues.sendToken();
            }
        }

    }
}
