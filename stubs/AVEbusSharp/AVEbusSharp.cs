// Stand-in for the maker's AVE bus library (AVEbusSharp): the AVE IoT message builders, the search-reply
// parsers and the events raised for what a device sends back.
//
// Wire format. TCP port 6000 on the device (the AVEbus command link) and UDP port 6000 (search).
//   frame = STX (0x02) COMMAND { US (0x1F) field } ETX (0x03), UTF-8 text; fields never hold 0x02, 0x03, 0x1F.
//   bool = "1" | "0"; role = AP | RN | N | RC | ROUTER
//     (MeshDevice ACCESS_POINT, ROOT_NODE, DEVICE_NODE = FULL_NODE, TEMPORARY_RC, router).
//   app -> device                                          device -> app
//   VERIFY_PRESENCE_OF role                                VERIFY_PRESENCE_OF role result mac ip
//   GET_DEVICE_LIST                                        DEVICE_LIST START
//                                                          DEVICE_LIST UPDATE role name address mac devType uabc uid alive fw
//                                                          DEVICE_LIST END
//   CONFIRM_DEVICE role mac ssid pwd meshId name address uid
//                                                          CONFIRM_DEVICE uid role result mac meshId ssid name
//   FIX_DEVICE_AS role                                     FIX_DEVICE_AS role result
//   SET_ROUTER_CHANGE_PARAMETERS role mac ssid pwd         ROUTER_CHANGE result role mac
//   SET_CLOUD_PARAMETERS enable host plantCode pwd         GET_CLOUD_PARAMETERS result enable host plantCode pwd
//   GET_SECURE_NETWORK_CONFIGURATION_PARAMETERS pin        GET_NETWORK_CONFIGURATION_PARAMETERS result meshId ssid pwd
//   IDENTIFY_DEVICE mac | DEVICE_RESET mac | SET_PLANT_NAME name | PONG      (no reply)
//   ALIVE                                                  ALIVE
//                                                          NOTIFY_CONN_NOT_AVAILABLE ip ...
//   A mac "" in CONFIRM_DEVICE / SET_ROUTER_CHANGE_PARAMETERS means the device of that role.
//   UDP search: the text "ALL" to the search group; each plant answers the sender with
//   IMHERE mac plantName ROUTER|AP (framed as above; mac = the plant's root node, or its access point).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AVEbusSharp.AVEDominaPlus
{
	public enum MeshDevice { ACCESS_POINT, ROOT_NODE, DEVICE_NODE, TEMPORARY_RC, router, FULL_NODE = DEVICE_NODE }

	public enum DeviceListStatus
	{
		DEVICE_LIST_STAT_START, DEVICE_LIST_STAT_UPDATE, DEVICE_LIST_STAT_END,
		Start = DEVICE_LIST_STAT_START, Middle = DEVICE_LIST_STAT_UPDATE, End = DEVICE_LIST_STAT_END
	}

	public enum IotPlant { access_point, router }

	public class EventArgs_MessageReceived_iot_VerifyPresenceOf : EventArgs { public MeshDevice dest; public bool result; public string macAddr, ipAddr; }
	public class EventArgs_MessageReceived_iot_ConfirmDevice : EventArgs { public string uid, macAddr, mesh_id, ssid, name; public MeshDevice dest; public bool result; }
	public class EventArgs_MessageReceived_iot_FixDeviceAs : EventArgs { public MeshDevice dest; public bool result; }
	public class EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer : EventArgs
	{
		public DeviceListStatus status; public MeshDevice meshType; public bool alive;
		public string name, macAddr, uid; public int address, devType, uabc, fwVer;
	}
	public class EventArgs_MessageReceived_iot_NotifyConnNotAvailable : EventArgs { public List<string> ip_addresses; }
	public class EventArgs_MessageReceived_iot_RouterChange : EventArgs { public bool result; public MeshDevice dest; public string macAddr; }
	public class EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters : EventArgs { public bool result; public string meshId, ssid, password; }
	public class EventArgs_MessageReceived_iot_GetCloudParameters : EventArgs { public bool result, enable; public string ipAddr, plantCode, pwd; }

	public class AVEDominaPlus
	{
		public const int IOT_PORT = 6000;
		const char STX = '\x02', ETX = '\x03', US = '\x1F';
		static readonly string[] Roles = { "AP", "RN", "N", "RC", "ROUTER" };
		readonly List<byte> received = new List<byte>();

		public event EventHandler<EventArgs_MessageReceived_iot_VerifyPresenceOf> MessageReceived_iot_VerifyPresenceOf;
		public event EventHandler<EventArgs_MessageReceived_iot_ConfirmDevice> MessageReceived_iot_ConfirmDevice;
		public event EventHandler<EventArgs_MessageReceived_iot_FixDeviceAs> MessageReceived_iot_FixDeviceAs;
		public event EventHandler<EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer> MessageReceived_iot_GetDeviceListPartialAnswer;
		public event EventHandler<EventArgs_MessageReceived_iot_NotifyConnNotAvailable> MessageReceived_iot_NotifyConnNotAvailable;
		public event EventHandler<EventArgs_MessageReceived_iot_RouterChange> MessageReceived_iot_RouterChange;
		public event EventHandler<EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters> MessageReceived_iot_GetNetworkConfigurationParameters;
		public event EventHandler<EventArgs_MessageReceived_iot_GetCloudParameters> MessageReceived_iot_GetCloudParameters;

		public byte[] EncapsulateMessage(string command, string payload)
		{
			return Encoding.UTF8.GetBytes(STX + command + (string.IsNullOrEmpty(payload) ? "" : US + payload) + ETX);
		}

		byte[] Message(string command, params object[] fields)
		{
			return EncapsulateMessage(command, string.Join(US, fields.Select(f =>
				f is MeshDevice m ? Roles[(int)m] : f is bool b ? (b ? "1" : "0")
				: new string(Convert.ToString(f, CultureInfo.InvariantCulture).Where(c => c != STX && c != ETX && c != US).ToArray()))));
		}

		public byte[] CreateMessage_IOT_VerifyPresenceOf(MeshDevice dest) { return Message("VERIFY_PRESENCE_OF", dest); }
		public byte[] CreateMessage_IOT_GetDeviceList() { return Message("GET_DEVICE_LIST"); }
		public byte[] CreateMessage_IOT_ConfirmDevice(MeshDevice dest, string mac, string ssid, string pwd, string meshId, string name, int address, string uid)
		{
			return Message("CONFIRM_DEVICE", dest, mac, ssid, pwd, meshId, name, address, uid);
		}
		public byte[] CreateMessage_IOT_FixDeviceAs(MeshDevice dest) { return Message("FIX_DEVICE_AS", dest); }
		public byte[] CreateMessage_IOT_IdentifyDevice(string mac) { return Message("IDENTIFY_DEVICE", mac); }
		public byte[] CreateMessage_IOT_DeviceReset(string mac) { return Message("DEVICE_RESET", mac); }
		public byte[] CreateMessage_IOT_SetRouterChangeParameters(MeshDevice dest, string mac, string ssid, string pwd)
		{
			return Message("SET_ROUTER_CHANGE_PARAMETERS", dest, mac, ssid, pwd);
		}
		public byte[] CreateMessage_IOT_SetCloudParameters(bool enable, string host, string plantCode, string pwd)
		{
			return Message("SET_CLOUD_PARAMETERS", enable, host, plantCode, pwd);
		}
		public byte[] CreateMessage_IOT_SetPlantName(string name) { return Message("SET_PLANT_NAME", name); }
		public byte[] CreateMessage_IOT_GetSecureNetworkConfigurationParameters(string pin)
		{
			return Message("GET_SECURE_NETWORK_CONFIGURATION_PARAMETERS", pin);
		}

		// Search replies ("IMHERE mac plantName ROUTER|AP")
		static string[] UdpFields(string reply)
		{
			string[] f = (reply ?? "").Trim(STX, ETX).Split(US);
			return f.Length >= 4 && f[0] == "IMHERE" ? f : new string[4];
		}
		public IotPlant UDPListener_getMeshDeviceFromUdpReply(string reply) { return UdpFields(reply)[3] == "ROUTER" ? IotPlant.router : IotPlant.access_point; }
		public string UDPListener_getMacAddressFromUdpReply(string reply) { return UdpFields(reply)[1]; }
		public string UDPListener_getPlantNameFromUdpReply(string reply) { return UdpFields(reply)[2]; }

		// Bytes read from the link: every complete frame raises its event (with null args when malformed).
		public void ParseReceivedData(byte[] data, int count)
		{
			List<string> frames = new List<string>();
			lock (received)
			{
				received.AddRange(data.Take(count));
				int end;
				while ((end = received.IndexOf((byte)ETX)) >= 0)
				{
					int start = received.LastIndexOf((byte)STX, end);
					if (start >= 0)
						frames.Add(Encoding.UTF8.GetString(received.GetRange(start + 1, end - start - 1).ToArray()));
					received.RemoveRange(0, end + 1);
				}
			}
			foreach (string frame in frames)
				Dispatch(frame.Split(US));
		}

		void Dispatch(string[] f)
		{
			Func<int, string> s = i => i < f.Length ? f[i] : "";
			Func<int, bool> b = i => s(i) == "1";
			Func<int, int> n = i => int.Parse(s(i), CultureInfo.InvariantCulture);
			Func<int, MeshDevice> role = i => Array.IndexOf(Roles, s(i)) >= 0 ? (MeshDevice)Array.IndexOf(Roles, s(i)) : throw new FormatException("role " + s(i));
			switch (f[0])
			{
				case "VERIFY_PRESENCE_OF":
					Raise(MessageReceived_iot_VerifyPresenceOf, () => new EventArgs_MessageReceived_iot_VerifyPresenceOf { dest = role(1), result = b(2), macAddr = s(3), ipAddr = s(4) });
					break;
				case "DEVICE_LIST":
					Raise(MessageReceived_iot_GetDeviceListPartialAnswer, () => s(1) != "UPDATE"
						? new EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer { status = s(1) == "START" ? DeviceListStatus.DEVICE_LIST_STAT_START : s(1) == "END" ? DeviceListStatus.DEVICE_LIST_STAT_END : throw new FormatException(s(1)) }
						: new EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer
						{
							status = DeviceListStatus.DEVICE_LIST_STAT_UPDATE, meshType = role(2), name = s(3), address = n(4), macAddr = s(5),
							devType = n(6), uabc = n(7), uid = s(8), alive = b(9), fwVer = n(10)
						});
					break;
				case "CONFIRM_DEVICE":
					Raise(MessageReceived_iot_ConfirmDevice, () => new EventArgs_MessageReceived_iot_ConfirmDevice { uid = s(1), dest = role(2), result = b(3), macAddr = s(4), mesh_id = s(5), ssid = s(6), name = s(7) });
					break;
				case "FIX_DEVICE_AS":
					Raise(MessageReceived_iot_FixDeviceAs, () => new EventArgs_MessageReceived_iot_FixDeviceAs { dest = role(1), result = b(2) });
					break;
				case "ROUTER_CHANGE":
					Raise(MessageReceived_iot_RouterChange, () => new EventArgs_MessageReceived_iot_RouterChange { result = b(1), dest = role(2), macAddr = s(3) });
					break;
				case "GET_CLOUD_PARAMETERS":
					Raise(MessageReceived_iot_GetCloudParameters, () => new EventArgs_MessageReceived_iot_GetCloudParameters { result = b(1), enable = b(2), ipAddr = s(3), plantCode = s(4), pwd = s(5) });
					break;
				case "GET_NETWORK_CONFIGURATION_PARAMETERS":
					Raise(MessageReceived_iot_GetNetworkConfigurationParameters, () => new EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters { result = b(1), meshId = s(2), ssid = s(3), password = s(4) });
					break;
				case "NOTIFY_CONN_NOT_AVAILABLE":
					Raise(MessageReceived_iot_NotifyConnNotAvailable, () => new EventArgs_MessageReceived_iot_NotifyConnNotAvailable { ip_addresses = f.Skip(1).ToList() });
					break;
			}
		}

		void Raise<T>(EventHandler<T> handler, Func<T> make) where T : EventArgs
		{
			T args;
			try { args = make(); }
			catch (FormatException) { args = null; }
			handler?.Invoke(this, args);
		}
	}
}
