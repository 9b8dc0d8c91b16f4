/*
 * Reports whether a service is running by asking the Android activity manager for its running
 * services, with no limit on how many are returned. It returns true at the first one whose class
 * name equals the argument, using exact, case-sensitive comparison, and false otherwise.
 */
using Android.App;

namespace DominaCloud.ServiceClasses
{
    public static class Utilities
    {
        public static bool IsServiceRunning(string serviceClass)
        {
            ActivityManager manager = (ActivityManager)Application.Context.GetSystemService(Android.Content.Context.ActivityService);
            foreach (ActivityManager.RunningServiceInfo service in manager.GetRunningServices(int.MaxValue))
            {
                if (serviceClass == service.Service.ClassName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
