/*
 * Keeps one AVEbus TCP link to an AVE IoT device, finds a plant on the local network by probing a
 * known address or by a UDP search, and reads and writes the plant's record on the cloud server.
 * ConnectEvent opens the socket and starts a reader thread that feeds every received chunk to the
 * shared AVEDominaPlus parser, whose events callers subscribe to, while CallEvent writes framed
 * messages on the same socket. The socket fields are guarded by one lock, and a reader whose
 * socket has been replaced leaves the new link alone. An optional timer sends ALIVE probes and
 * raises Handler_SocketMuto after ten seconds without incoming bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Android.App;
using Android.Widget;
using AVEbusSharp.AVEDominaPlus;
using DominaCloud;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace dominacloud_ios.ServiceClasses
{
    /// <summary>
    /// Carries no data: the event itself is the signal that the link has gone silent.
    /// </summary>
    public class EventArgs_SocketMuto : EventArgs
    {
    }

    /// <summary>
    /// Link to an AVE IoT plant: the AVEbus TCP connection, the search over UDP and the plant data kept in the cloud.
    /// </summary>
    public class AveIOT
    {
        const int ALIVE_INTERVAL = 2000;   // probe sent while the silence check is on
        const int MUTO_TIMEOUT = 10000;    // no byte received for this long: the link is silent

        // address of the device's own hotspot (setting AVEIOT_HOTSPOT)
        public string AVEIotAPIPAddress = Environment.GetEnvironmentVariable("AVEIOT_HOTSPOT") ?? "192.168.4.1";

        // group the "ALL" search is sent to (setting AVEIOT_SEARCH_GROUP)
        public static IPEndPoint SearchGroup
        {
            // Read and parsed on every access, so a badly formed setting throws FormatException
            // where the search is sent.
            get { return IPEndPoint.Parse(Environment.GetEnvironmentVariable("AVEIOT_SEARCH_GROUP") ?? "224.0.0.1:6000"); }
        }

        // port of the AVEbus link on the devices (setting AVEIOT_PORT)
        static int Port
        {
            // A missing or non-numeric setting falls back to the library's IOT_PORT.
            get { int port; return int.TryParse(Environment.GetEnvironmentVariable("AVEIOT_PORT"), out port) ? port : AVEDominaPlus.IOT_PORT; }
        }

        /// <summary>
        /// Shared by the reader thread and every subscriber, so its events are raised on the reader
        /// thread, not the caller's.
        /// </summary>
        public AVEDominaPlus dominaPlus = new AVEDominaPlus();
        public event EventHandler<EventArgs_SocketMuto> Handler_SocketMuto;

        /// <summary>
        /// Guards client, connectedIp and timerMuto; Close and CallEvent take it again inside it,
        /// which Monitor allows on the same thread.
        /// </summary>
        readonly object sync = new object();
        TcpClient client;
        string connectedIp;
        Timer timerMuto;
        DateTime lastReceived;

        /// <summary>
        /// Returns true at once when already linked to the same trimmed address; otherwise it drops
        /// the old link first, so there is only one link at a time. timeout is in milliseconds, and
        /// on failure the half-open client is disposed and false returned.
        /// </summary>
        public bool ConnectEvent(string ip, int timeout)
        {
            ip = (ip ?? AVEIotAPIPAddress).Trim();
            lock (sync)
            {
                if (client != null && connectedIp == ip)
                    return true;
                Close();

                TcpClient c = new TcpClient();
                try
                {
                    if (!c.ConnectAsync(ip, Port).Wait(timeout))
                        throw new TimeoutException();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("AveIOT connect " + ip + ": " + ex.Message);
                    c.Dispose();
                    return false;
                }
                client = c;
                connectedIp = ip;
                // Reset so the silence check does not judge the new link by the time of the
                // previous one.
                lastReceived = DateTime.Now;
                // The reader gets its own client reference, not the field, so that on exit it can
                // tell whether it is still the current link.
                new Thread(() => Receive(c)) { IsBackground = true }.Start();
                return true;
            }
        }

        /// <summary>
        /// Loops until Read returns 0 (peer closed) or throws (socket disposed by Close); a parser
        /// exception is logged per chunk so that one bad message does not end the loop.
        /// </summary>
        void Receive(TcpClient c)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = c.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lastReceived = DateTime.Now;
                    try
                    {
                        dominaPlus.ParseReceivedData(buffer, n);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("AveIOT message handler: " + ex);
                    }
                }
            }
            catch (Exception)
            {
                // link closed
            }
            lock (sync)
            {
                // After a reconnect the old reader ends too, and this check keeps it from closing
                // the new link.
                if (client == c)
                    Close();
            }
        }

        /// <summary>
        /// False when there is no link or msg is null; writing under the lock keeps a write from
        /// overlapping Close, and a failed write drops the link so the next ConnectEvent
        /// reconnects.
        /// </summary>
        public bool CallEvent(byte[] msg)
        {
            lock (sync)
            {
                if (client == null || msg == null)
                    return false;
                try
                {
                    client.GetStream().Write(msg, 0, msg.Length);
                    return true;
                }
                catch (Exception)
                {
                    Close();
                    return false;
                }
            }
        }

        /// <summary>
        /// Disposing the client makes the reader's blocked Read throw, which ends that thread.
        /// </summary>
        void Close()
        {
            lock (sync)
            {
                client?.Dispose();
                client = null;
                connectedIp = null;
            }
        }

        public void Disconnect()
        {
            EnableCheckMuto(false);
            Close();
        }

        /// <summary>
        /// Any earlier timer is replaced, and lastReceived is reset so each enable starts a fresh
        /// ten-second window; ticks come every 2 s, the first after 2 s.
        /// </summary>
        public void EnableCheckMuto(bool enable)
        {
            lock (sync)
            {
                timerMuto?.Dispose();
                timerMuto = null;
                if (!enable)
                    return;
                lastReceived = DateTime.Now;
                timerMuto = new Timer(_ => CheckMuto(), null, ALIVE_INTERVAL, ALIVE_INTERVAL);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. With the last byte at t=0, ticks at 2, 4, 6 and 8 s send
        /// ALIVE; at 10 s the event fires and lastReceived is reset, so the next event needs
        /// another ten seconds of silence.
        /// </summary>
        void CheckMuto()
        {
            if ((DateTime.Now - lastReceived).TotalMilliseconds < MUTO_TIMEOUT)
            {
                CallEvent(dominaPlus.EncapsulateMessage("ALIVE", ""));
                return;
            }
            lastReceived = DateTime.Now;
            try
            {
                // Handler exceptions are caught because one escaping a timer callback would end
                // the process.
                Handler_SocketMuto?.Invoke(this, new EventArgs_SocketMuto());
            }
            catch (Exception ex)
            {
                Console.WriteLine("AveIOT silence handler: " + ex);
            }
        }

        /// <summary>
        /// Finds the plant on the local network (its address, else a search by MAC) and reports it to the listener;
        /// without a listener it opens the plant itself, locally or through the cloud.
        /// </summary>
        public void OpenIOTCheck(string ip, string mac, string plantCode, iOnIOTIpAddressListener listener = null)
        {
            // Without a listener the work moves to a new thread; with one it runs on the caller's
            // thread and can block for several seconds of connect, reply and search timeouts.
            if (listener == null)
            {
                new Thread(() => OpenImpianto(ip, mac, plantCode)).Start();
                return;
            }
            string local = FindLocalAddress(ip, mac);
            // The second argument is true only when no local address was found but a plant code
            // allows the cloud route.
            listener.onIdentifyIPAddress(local, local == null && plantCode != null);
        }

        /// <summary>
        /// A successful presence check leaves the TCP link to that address open.
        /// </summary>
        string FindLocalAddress(string ip, string mac)
        {
            if (!Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                return null;
            if (!string.IsNullOrEmpty(ip) && VerifyPresence(ip.Trim(), mac))
                return ip.Trim();
            UDPReponse found = findImpianto(mac);
            return found == null ? null : found.ip_address;
        }

        bool VerifyPresence(string ip, string mac)
        {
            bool present = false;
            ManualResetEventSlim reply = new ManualResetEventSlim();
            EventHandler<EventArgs_MessageReceived_iot_VerifyPresenceOf> handler = (s, e) =>
            {
                // A malformed reply (null args) counts as absent; trailing spaces are ignored on
                // both sides and a null mac compares as "".
                present = e != null && e.macAddr.TrimEnd() == (mac ?? "").TrimEnd();
                reply.Set();
            };
            dominaPlus.MessageReceived_iot_VerifyPresenceOf += handler;
            // The wait only happens when the connect and the send both succeeded; the handler is
            // removed whatever the outcome.
            if (ConnectEvent(ip, 2000) && CallEvent(dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.router)))
                reply.Wait(2000);
            dominaPlus.MessageReceived_iot_VerifyPresenceOf -= handler;
            return present;
        }

        void OpenImpianto(string ip, string mac, string plantCode)
        {
            Activity nav = GlobalValues.mainVC;
            string address = FindLocalAddress(ip, mac);
            // Drops any link the presence check left open before the connection below is made.
            Disconnect();
            System.Net.CookieContainer cookies = new System.Net.CookieContainer();
            // The cloud route is tried only without a local address, with a plant code and while
            // online; if getCookie throws, address stays null and the toast below is shown.
            if (address == null && plantCode != null && new ReachabilityHelper().isOnline)
            {
                deviceInfo plant = new deviceInfo() { MACAddress = mac, Impianto = plantCode, type = DeviceType.Locale, canRemoteConnect = true };
                try
                {
                    cookies = ConnectionSupport.getCookie(plant, true);
                    address = plant.remoteUrl;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("AveIOT cloud: " + ex.Message);
                }
            }
            // Toast and the connection screen need the UI thread.
            nav.RunOnUiThread(() =>
            {
                GlobalValues.HideWait();
                if (address != null)
                    ConnectionSupport.doConnectLocale(address, cookies, nav);
                else
                    Toast.MakeText(nav, Resource.String.deviceNotOnline, ToastLength.Long).Show();
            });
        }

        /// <summary>
        /// Sends the "ALL" search and waits for the plant whose MAC is given; null when none answers within 5 s.
        /// </summary>
        public static UDPReponse findImpianto(string mac)
        {
            AVEDominaPlus parser = new AVEDominaPlus();
            using (UdpClient udp = new UdpClient())
            {
                // The timeout applies to each Receive, so replies from other plants restart it;
                // the search ends on a matching MAC or after 5 s with no reply, which throws
                // SocketException.
                udp.Client.ReceiveTimeout = 5000;
                byte[] probe = Encoding.UTF8.GetBytes("ALL");
                try
                {
                    udp.Send(probe, probe.Length, SearchGroup);
                    while (true)
                    {
                        IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                        string reply = Encoding.UTF8.GetString(udp.Receive(ref source));
                        // A reply that is not IMHERE yields a null MAC, which never equals the
                        // string on the right.
                        if (parser.UDPListener_getMacAddressFromUdpReply(reply) == (mac ?? "").TrimEnd())
                        {
                            return new UDPReponse()
                            {
                                ip_address = source.Address.ToString(),
                                mac = parser.UDPListener_getMacAddressFromUdpReply(reply),
                                nome = parser.UDPListener_getPlantNameFromUdpReply(reply),
                                isRouter = parser.UDPListener_getMeshDeviceFromUdpReply(reply) == IotPlant.router
                            };
                        }
                    }
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        // Wi-Fi names and passwords kept in iotbook.xml: AES-GCM, base64 of nonce + tag + cipher text.
        static byte[] BookKey
        {
            get { return SHA256.HashData(Encoding.UTF8.GetBytes("AVE IoT plant book")); }
        }

        public static string generateEncryptedData(string data)
        {
            byte[] plain = Encoding.UTF8.GetBytes(data);
            // A fresh random nonce per call, so the same text gives a different result each time.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[plain.Length];
            using (AesGcm aes = new AesGcm(BookKey, 16))
                aes.Encrypt(nonce, plain, cipher, tag);
            // For "abc": 12 + 16 + 3 = 31 bytes, 44 base64 characters.
            return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }

        public static string decipherData(string data)
        {
            byte[] all = Convert.FromBase64String(data);
            // 28 is the 12-byte nonce plus the 16-byte tag; input shorter than that gives a
            // negative length and throws.
            byte[] plain = new byte[all.Length - 28];
            using (AesGcm aes = new AesGcm(BookKey, 16))
                aes.Decrypt(all.AsSpan(0, 12), all.AsSpan(28), all.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// Null for an empty, whitespace or non-JSON reply; exceptions from sendGetMessageToServer
        /// itself are not caught.
        /// </summary>
        public static deviceInfoIOT GetIOTCloudData(string mac)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "email", GlobalValues.username ?? "" },
                { "mac", mac ?? "" }
            };
            string reply = GlobalValues.sendGetMessageToServer(data, null, GlobalValues.remoteImpiantiIOTRead);
            try
            {
                return string.IsNullOrWhiteSpace(reply) ? null : JsonConvert.DeserializeObject<deviceInfoIOT>(reply);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// True only for a JSON reply whose "result" is "ok" in any case; any exception while
        /// reading the reply, a missing key included, gives false. HasRouter is sent as "1" or "0".
        /// </summary>
        public static bool SaveIOTCloudData(deviceInfoIOT plant)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "email", GlobalValues.username ?? "" }, { "mac", plant.RNMac }, { "meshId", plant.MeshID },
                { "ssid", plant.Ssid }, { "pwd", plant.Pwd }, { "ip", plant.IpAddress },
                { "hasRouter", plant.HasRouter ? "1" : "0" }, { "name", plant.NomeImpianto }
            };
            string reply = GlobalValues.sendGetMessageToServer(data, null, GlobalValues.remoteImpiantiIOTSave);
            try
            {
                return reply != "" && JsonConvert.DeserializeObject<Dictionary<string, string>>(reply)["result"].ToLower() == "ok";
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
