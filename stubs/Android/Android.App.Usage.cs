// Stand-in for Android.App.Usage, which the app imports without using a member: the app standby buckets.
namespace Android.App.Usage
{
	public static class UsageStatsManager
	{
		public const int StandbyBucketActive = 10, StandbyBucketWorkingSet = 20, StandbyBucketFrequent = 30, StandbyBucketRare = 40;
	}
}
