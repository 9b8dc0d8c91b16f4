/*
 * Keeps the CurrentActivity plugin pointed at the foreground activity by registering itself for
 * activity lifecycle callbacks. It also starts a background sync when the activity named
 * TabbedActivity resumes.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace DominaCloud
{
	[Application(UsesCleartextTraffic = true)]
	public class MainApplication : Application, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// Xamarin needs this handle constructor to wrap the Java-created application instance.
		/// </summary>
		public MainApplication(IntPtr handle, JniHandleOwnership transer) : base(handle, transer)
		{
		}
		public override void OnCreate()
		{
			base.OnCreate();
			RegisterActivityLifecycleCallbacks(this);
		}
		public override void OnTerminate()
		{
			base.OnTerminate();
			UnregisterActivityLifecycleCallbacks(this);
		}

		public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		public void OnActivityPaused(Activity activity)
		{
		}

		public void OnActivityResumed(Activity activity)
		{
			// Compares the Java simple class name, so a renamed activity would stop triggering the
			// sync.
			if (activity.Class.SimpleName == "TabbedActivity")
			{
				// The sync runs on the thread pool and is not awaited, so resuming is not delayed
				// and its exceptions are not observed here.
				Task.Run(() =>
				{
					EmbeddedView.Sync();
				}).ConfigureAwait(false);
			}

			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
		}

		public void OnActivityStarted(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityStopped(Activity activity)
		{
		}
	}
}
