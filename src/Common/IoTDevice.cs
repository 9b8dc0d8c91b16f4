namespace DominaCloud
{
	// One device of an AVE IoT mesh, as listed by the plant
	public class IoTDevice
	{
		public string Mesh;
		public string Category;
		public string Name;
		public int Addr;
		public string Mac;
		public int DevType;
		public int Uabc;
		public string Uid;
		public string Alive;
		public int FwVer;
		public bool Selected;
		public int ConfigureStatus;

		public IoTDevice(string mesh, string category, string name, int addr, string mac, int devType, int uabc, string uid, string alive, int fwVer)
		{
			Mesh = mesh;
			Category = category;
			Name = name;
			Addr = addr;
			Mac = mac;
			DevType = devType;
			Uabc = uabc;
			Uid = uid;
			Alive = alive;
			FwVer = fwVer;
			Selected = mesh == "AP" || mesh == "RN"; // always configured; nodes are chosen by the user
		}
	}
}
