// Stand-in for Android.Media, which the app imports without using a member of it.
namespace Android.Media { static class Namespace { } }
