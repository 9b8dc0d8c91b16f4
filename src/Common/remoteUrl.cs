/*
 * Holds a single URL string in its settable Url property.
 */
namespace DominaCloud
{
	public class remoteUrl
	{
		public string Url { get; set; }
	}
}
