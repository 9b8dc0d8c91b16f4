/*
 * Record for one IoT book entry; AddressBookManager encrypts Ssid and Pwd in the stored file.
 */
namespace DominaCloud
{
	public class deviceInfoIOT
	{
		public string Ssid;
		public string Pwd;
		public string MeshID;
		public string RNMac;
		public string IpAddress;
		public bool HasRouter;
		public bool mustSendToCloud;

		public string NomeImpianto;
	}
}
