// Stand-in for Android.App.Usage, which the app imports without using a member of it.
namespace Android.App.Usage { static class Namespace { } }
