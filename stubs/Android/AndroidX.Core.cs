// Stand-in for AndroidX.Core: permission checks and requests answered by the device (granted when requested unless the
// user refuses, see DeviceSettings), drawables by resource, and JobIntentService running its work on a background thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) =>
			DeviceSettings.IsGranted(permission) ? Permission.Granted : Permission.Denied;
		public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);
		public static void StartActivity(Context context, Intent intent, Android.OS.Bundle options) => context.StartActivity(intent);
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		// The user answers at once; the activity hears the answers on the UI thread.
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			var results = permissions.Select(DeviceSettings.Request).ToArray();
			Device.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
		}
	}

	public abstract class JobIntentService : Service
	{
		static readonly Dictionary<int, object> jobs = new Dictionary<int, object>();

		// Work for the same job id runs one at a time, in order, on a background thread.
		public static void EnqueueWork(Context context, Java.Lang.Class cls, int jobId, Intent work)
		{
			object gate;
			lock (jobs) if (!jobs.TryGetValue(jobId, out gate)) jobs[jobId] = gate = new object();
			System.Threading.Tasks.Task.Run(() =>
			{
				lock (gate)
					try
					{
						var service = (JobIntentService)Activator.CreateInstance(cls.Type);
						service.OnCreate();
						service.OnHandleWork(work);
					}
					catch (Exception e) { Device.Note("! crash: " + e); }
			});
		}

		protected abstract void OnHandleWork(Intent intent);
	}
}
