/*
 * Three settable string properties of a notification; nothing parses or checks them.
 */
namespace DominaCloud
{
	public class remoteNotification
	{
		public string Letto { get; set; }
		public string TestoNotifica { get; set; }
		public string NotifDate { get; set; }
	}
}
