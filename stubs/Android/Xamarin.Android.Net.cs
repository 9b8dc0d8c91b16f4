// Stand-in for Xamarin.Android.Net.AndroidClientHandler: the platform HTTP handler, here .NET's own (cookies, TLS with
// the system's trusted certificates).
namespace Xamarin.Android.Net
{
	public class AndroidClientHandler : System.Net.Http.HttpClientHandler { }
}
