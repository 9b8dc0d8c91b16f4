/*
 * Stored credentials, a username and a hash, which AddressBookManager keeps in credentials.xml.
 */
namespace DominaCloud
{
	public class authInfo
	{
		public string username { get; set; }
		public string hash { get; set; }
	}
}
