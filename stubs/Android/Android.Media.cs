// Stand-in for Android.Media, which the app imports without using a member: the sound kinds a notification may ring.
namespace Android.Media
{
	public static class RingtoneManager
	{
		public const int TypeRingtone = 1, TypeNotification = 2, TypeAlarm = 4;
	}
}
