// Stand-in for AVE IoT Wi-Fi mesh plants (access point, root node, nodes): each plant answers the UDP search and the
// AVEbus TCP link on its own loopback address, from its devices' state, which the commands change.
// Wire format: the comment at the top of stubs/AVEbusSharp/AVEbusSharp.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static partial class Servers
    {
        static partial void StartIot(IotContext ctx) => IotDevices.Start(ctx);
        static partial void StopIot() => IotDevices.Stop();
    }

    public static class IotDevices
    {
        const char STX = '\x02', ETX = '\x03', US = '\x1F';

        class Device { public string Mac, Uid, Name, Role, FactoryRole; public int Fw, Address, DevType, Uabc; public bool Alive, Confirmed; }

        class Plant
        {
            public string Address, Name, MeshId, Ssid, Pwd, CloudHost = "", PlantCode = "", CloudPwd = "";
            public bool Router, CloudEnable;
            public List<Device> Devices = new List<Device>();
            public UdpClient Udp;
            public Device Role(string role) => Devices.FirstOrDefault(d => d.Role == role);
            public Device Hotspot => Role(Router ? "RN" : "AP") ?? Devices.FirstOrDefault();
            public string Mac => (Role("RN") ?? Role("AP") ?? Devices.FirstOrDefault())?.Mac ?? "";
            public bool Configured => MeshId != "";
            public string Pin => MeshId.Split(':') is var m && m.Length >= 5 ? m[0] + m[2] + m[4] : null;
        }

        static readonly object Gate = new object();
        static readonly List<Plant> Plants = new List<Plant>();
        static readonly List<IDisposable> Sockets = new List<IDisposable>();
        static IotContext Ctx;
        static int Port;

        static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        static int I(JsonElement e, string n, int def) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : def;
        static bool B(JsonElement e, string n, bool def) => e.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : def;

        public static void Start(IotContext ctx)
        {
            Ctx = ctx;
            Port = 6000 + ctx.Offset;
            Load();
            foreach (var p in Plants)
            {
                var tcp = new TcpListener(IPAddress.Parse(p.Address), Port);
                tcp.Start();
                Sockets.Add(tcp.Server);
                Loop(() => { var c = tcp.AcceptTcpClient(); Loop(() => Session(c, p), false); });
                p.Udp = Listen(p.Address, (text, from) => { if (text == "ALL") Imhere(p, from); });
            }
            Listen("127.0.0.1", (text, from) => { if (text == "ALL") lock (Gate) Plants.ForEach(p => Imhere(p, from)); });
            if (ctx.Env != null)
            {
                ctx.Env["AVEIOT_HOTSPOT"] = ctx.Seed.ValueKind == JsonValueKind.Object ? S(ctx.Seed, "hotspot") : "";
                ctx.Env["AVEIOT_SEARCH_GROUP"] = "127.0.0.1:" + Port;
                ctx.Env["AVEIOT_PORT"] = Port.ToString();
            }
            IResult Do(Func<string> act) { lock (Gate) { var err = act(); return err == null ? Results.Text("OK\n") : Results.BadRequest(err + "\n"); } }
            ctx.Control.MapPost("/control/iot/device", (string plant, string mac, string uid, string name, int? fw, string role) => Do(() =>
            {
                var p = Plants.FirstOrDefault(x => x.Address == plant);
                if (p == null || string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(uid) || !new[] { "AP", "RN", "N" }.Contains(role)) return "plant, mac, uid and role (AP|RN|N) needed";
                p.Devices.Add(new Device { Mac = mac, Uid = uid, Name = name ?? "AVE IoT", Role = role, FactoryRole = role, Fw = fw ?? 90, Address = 1, DevType = 1, Alive = true });
                return null;
            }));
            ctx.Control.MapPost("/control/iot/reset", () => Do(() => { Load(); return null; }));
            ctx.Control.MapGet("/control/iot", () => { lock (Gate) return Results.Json(Plants.Select(p => new { p.Address, p.Name, p.MeshId, p.Ssid, p.Router, p.PlantCode,
                Devices = p.Devices.Select(d => new { d.Mac, d.Uid, d.Name, d.Role, d.Fw }) })); });
        }

        public static void Stop()
        {
            lock (Gate) { Sockets.ForEach(s => s.Dispose()); Sockets.Clear(); Plants.Clear(); }
        }

        // Plants as the seed has them (same objects, so the sockets keep serving them).
        static void Load()
        {
            lock (Gate)
            {
                var seed = Ctx.Seed.ValueKind == JsonValueKind.Object && Ctx.Seed.TryGetProperty("plants", out var a) ? a.EnumerateArray().ToList() : new List<JsonElement>();
                foreach (var e in seed)
                {
                    var p = Plants.FirstOrDefault(x => x.Address == S(e, "address"));
                    if (p == null) Plants.Add(p = new Plant { Address = S(e, "address") });
                    p.Name = S(e, "name"); p.MeshId = S(e, "meshId"); p.Ssid = S(e, "ssid"); p.Pwd = S(e, "password"); p.Router = B(e, "router", false);
                    var c = e.TryGetProperty("cloud", out var cl) ? cl : default;
                    p.CloudEnable = c.ValueKind == JsonValueKind.Object && B(c, "enable", false);
                    p.CloudHost = c.ValueKind == JsonValueKind.Object ? S(c, "host") : "";
                    p.PlantCode = c.ValueKind == JsonValueKind.Object ? S(c, "plantCode") : "";
                    p.CloudPwd = c.ValueKind == JsonValueKind.Object ? S(c, "pwd") : "";
                    p.Devices = e.TryGetProperty("devices", out var ds) ? ds.EnumerateArray().Select(d => new Device { Mac = S(d, "mac"), Uid = S(d, "uid"), Name = S(d, "name"),
                        Role = S(d, "role"), FactoryRole = S(d, "role"), Fw = I(d, "fw", 90), Address = I(d, "address", 1), DevType = I(d, "devType", 1),
                        Uabc = I(d, "uabc", 0), Alive = B(d, "alive", true) }).ToList() : new List<Device>();
                }
            }
        }

        static void Loop(Action body, bool repeat = true)
        {
            new Thread(() =>
            {
                try { do body(); while (repeat); }
                catch (Exception e) when (!(e is SocketException || e is IOException || e is ObjectDisposedException)) { Console.WriteLine("iot: " + e); }
                catch (Exception) { } // socket closed
            }) { IsBackground = true }.Start();
        }

        static UdpClient Listen(string address, Action<string, IPEndPoint> onText)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), Port));
            Sockets.Add(udp);
            Loop(() => { var from = new IPEndPoint(IPAddress.Any, 0); onText(Encoding.UTF8.GetString(udp.Receive(ref from)), from); });
            return udp;
        }

        static byte[] Frame(params object[] fields) => Encoding.UTF8.GetBytes(STX + string.Join(US, fields.Select(f => f is bool b ? (b ? "1" : "0") : Convert.ToString(f, CultureInfo.InvariantCulture))) + ETX);

        // Search reply, only from plants that have a network (a factory plant is reached on its hotspot only).
        static void Imhere(Plant p, IPEndPoint to)
        {
            byte[] reply;
            lock (Gate)
            {
                if (!p.Configured || p.Devices.Count == 0) return;
                reply = Frame("IMHERE", p.Mac, p.Name != "" ? p.Name : p.Ssid, p.Router ? "ROUTER" : "AP");
            }
            p.Udp.Send(reply, reply.Length, to);
        }

        static void Session(TcpClient client, Plant p)
        {
            using (client)
            {
                var stream = client.GetStream();
                var received = new List<byte>();
                var buffer = new byte[4096];
                int n, end;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.AddRange(buffer.Take(n));
                    while ((end = received.IndexOf((byte)ETX)) >= 0)
                    {
                        int start = received.LastIndexOf((byte)STX, end);
                        string frame = start < 0 ? "" : Encoding.UTF8.GetString(received.GetRange(start + 1, end - start - 1).ToArray());
                        received.RemoveRange(0, end + 1);
                        List<byte[]> replies;
                        lock (Gate) replies = Handle(p, frame.Split(US));
                        if (replies.Count > 0) Thread.Sleep(50); // a device answers after its own work, never at once
                        foreach (var r in replies) stream.Write(r, 0, r.Length);
                    }
                }
            }
        }

        static List<byte[]> Handle(Plant p, string[] f)
        {
            string A(int i) => i < f.Length ? f[i] : "";
            var replies = new List<byte[]>();
            if (f[0] != "ALIVE" && f[0] != "PONG") Console.WriteLine("iot " + p.Address + " <- " + string.Join(" ", f));
            Device d;
            bool ok;
            switch (f[0])
            {
                case "ALIVE":
                    replies.Add(Frame("ALIVE"));
                    break;
                case "VERIFY_PRESENCE_OF":
                    if (A(1) == "ROUTER")
                    {
                        replies.Add(Frame("VERIFY_PRESENCE_OF", p.Router ? "ROUTER" : "AP", p.Configured, p.Mac, p.Address));
                        break;
                    }
                    d = A(1) == "AP" ? p.Hotspot : A(1) == "RN" ? p.Role("RN") : null;
                    // the hotspot of a configured plant (router wizard) answers as temporary RC
                    replies.Add(Frame("VERIFY_PRESENCE_OF", A(1) == "AP" && p.Configured ? "RC" : A(1), d != null, d?.Mac ?? "", p.Address));
                    break;
                case "GET_DEVICE_LIST":
                    replies.Add(Frame("DEVICE_LIST", "START"));
                    foreach (var x in p.Devices)
                        replies.Add(Frame("DEVICE_LIST", "UPDATE", x == p.Hotspot && p.Configured ? "RC" : x.Role, x.Name, x.Address, x.Mac, x.DevType, x.Uabc, x.Uid, x.Alive, x.Fw));
                    replies.Add(Frame("DEVICE_LIST", "END"));
                    break;
                case "CONFIRM_DEVICE": // role mac ssid pwd meshId name address uid
                    d = p.Devices.FirstOrDefault(x => x.Uid == A(8));
                    ok = d != null && d.Alive && A(3) != "" && A(5) != "" && new[] { "AP", "RN", "N" }.Contains(A(1));
                    if (ok)
                    {
                        d.Role = A(1); d.Name = A(6); d.Confirmed = true;
                        p.Ssid = A(3); p.Pwd = A(4); p.MeshId = A(5);
                    }
                    replies.Add(Frame("CONFIRM_DEVICE", A(8), d?.Role ?? A(1), ok, d?.Mac ?? A(2), p.MeshId, p.Ssid, d?.Name ?? A(6)));
                    break;
                case "FIX_DEVICE_AS": // the access point just confirmed takes its final role; a router unless it stays access point
                    d = p.Devices.FirstOrDefault(x => x.Confirmed && x.Role == "AP") ?? p.Hotspot;
                    ok = d != null && p.Configured && new[] { "AP", "RN", "N" }.Contains(A(1));
                    if (ok)
                    {
                        d.Role = A(1);
                        p.Router = A(1) != "AP";
                        Join(p);
                    }
                    replies.Add(Frame("FIX_DEVICE_AS", A(1), ok));
                    break;
                case "SET_ROUTER_CHANGE_PARAMETERS": // role mac ssid pwd
                    d = A(2) != "" ? p.Devices.FirstOrDefault(x => x.Mac == A(2)) : A(1) == "RN" ? p.Role("RN") : A(1) == "AP" ? p.Hotspot : null;
                    ok = d != null && d.Alive && d.Fw >= 86 && A(3) != "";
                    if (ok && d == p.Hotspot)
                    {
                        p.Ssid = A(3); p.Pwd = A(4);
                        if (!p.Router) { d.Role = "RN"; p.Router = true; }
                    }
                    replies.Add(Frame("ROUTER_CHANGE", ok, A(1), d?.Mac ?? A(2)));
                    break;
                case "SET_CLOUD_PARAMETERS": // enable host plantCode pwd
                    p.CloudEnable = A(1) == "1"; p.CloudHost = A(2); p.PlantCode = A(3); p.CloudPwd = A(4);
                    if (p.CloudEnable) Ctx.BindPlant?.Invoke(p.PlantCode, p.CloudPwd, p.Mac, p.Address);
                    replies.Add(Frame("GET_CLOUD_PARAMETERS", true, p.CloudEnable, p.CloudHost, p.PlantCode, p.CloudPwd));
                    break;
                case "GET_SECURE_NETWORK_CONFIGURATION_PARAMETERS":
                    ok = p.Configured && A(1) == p.Pin;
                    replies.Add(Frame("GET_NETWORK_CONFIGURATION_PARAMETERS", ok, ok ? p.MeshId : "", ok ? p.Ssid : "", ok ? p.Pwd : ""));
                    break;
                case "SET_PLANT_NAME":
                    p.Name = A(1);
                    break;
                case "IDENTIFY_DEVICE":
                case "DEVICE_RESET":
                    d = p.Devices.FirstOrDefault(x => x.Mac == A(1).TrimEnd());
                    Console.WriteLine("iot " + p.Address + ": " + (d == null ? "no device " + A(1) : d.Name + (f[0] == "IDENTIFY_DEVICE" ? " blinks" : " restarts")));
                    break;
            }
            return replies;
        }

        // After its final role the configured devices join the plant already using that mesh id (a device added to an
        // existing plant); the hotspot plant is left with the rest, back to factory.
        static void Join(Plant p)
        {
            var home = Plants.FirstOrDefault(x => x != p && x.Configured && x.MeshId == p.MeshId);
            if (home != null)
            {
                home.Devices.AddRange(p.Devices.Where(x => x.Confirmed));
                p.Devices.RemoveAll(x => x.Confirmed);
                p.Devices.ForEach(x => x.Role = x.FactoryRole);
                p.MeshId = p.Ssid = p.Pwd = "";
                p.Router = false;
            }
            p.Devices.Concat(home?.Devices ?? new List<Device>()).ToList().ForEach(x => x.Confirmed = false);
        }
    }
}
