// Stand-in for Android.Resource of Xamarin.Android: the framework resource ids the app names.
namespace Android
{
	public static class Resource
	{
		public static class Id
		{
			public const int Text1 = 16908308;
		}

		// Framework layouts have no XML here: the adapters that take them build their row view (a TextView with id Text1).
		public static class Layout
		{
			public const int SimpleListItem1 = 17367043;
		}
	}
}
