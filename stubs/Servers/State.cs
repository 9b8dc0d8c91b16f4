// Stand-in for the AVE cloud's database: users, plants and who sees them, notifications, push tokens, mesh info,
// relay sessions and the published web-UI version, loaded from seed.json and changed by the requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandInServers
{
    public class Notification { public string Text, Date; public bool Read; }
    public class User
    {
        public string Email, Password, Name, Hash;
        public bool Active;
        public List<Notification> Notifications = new List<Notification>();
        public List<string> Tokens = new List<string>(), Events = new List<string>();
    }
    public class Member { public string Email; public int Role = 2, Status = 1; public bool Notifications, Geo; }
    public class ControllerInfo { public string Devtype, User, Password; public int Port; }
    public class Plant
    {
        public string Code, Name, Mac = "", Ip, Lat, Lon, Password, Master;
        public int Type;
        public bool Online = true, Lan = true;
        public ControllerInfo Controller;
        public List<Member> Members = new List<Member>();
    }
    public class Mesh { public string RnMac, MeshId, Ssid, Pwd, Ip, Name, Owner; public bool HasRouter; }

    public class State
    {
        public const string Salt = "CRYPTO_SALT_PLACEHOLDER";
        static readonly JsonSerializerOptions opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
        public List<User> Users;
        public List<Plant> Plants;
        public List<Mesh> Mesh;
        public string WebUiVersion;
        public HashSet<string> WebUiOld = new HashSet<string>();
        public Dictionary<string, string> Systems = new Dictionary<string, string>();
        public readonly int Offset;

        public State(JsonElement seed, int offset)
        {
            Offset = offset;
            List<T> L<T>(string n) => seed.TryGetProperty(n, out var e) ? e.Deserialize<List<T>>(opt) : new List<T>();
            Users = L<User>("users");
            Plants = L<Plant>("plants");
            Mesh = L<Mesh>("mesh");
            foreach (var u in Users) u.Hash = Sha(u.Email + u.Password);
            WebUiVersion = seed.GetProperty("webui").GetProperty("version").GetString();
        }

        public static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        public IEnumerable<Plant> Controllers => Plants.Where(p => p.Controller != null);
        public User FindUser(string email) => email == null ? null : Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        public Plant FindPlant(string code) => Plants.FirstOrDefault(p => p.Code == code);
        public string PlantIp(Plant p) => p.Controller != null ? "127.0.0.1:" + (p.Controller.Port + Offset) : p.Ip ?? "";
        public Member MemberOf(Plant p, User u) => p.Members.FirstOrDefault(m => string.Equals(m.Email, u.Email, StringComparison.OrdinalIgnoreCase));
        public bool Sees(Plant p, User u) => MemberOf(p, u) is Member m && (m.Role == 1 || m.Status == 1);

        public string Notify(string email, string text)
        {
            var u = FindUser(email);
            if (u == null) return "unknown user";
            u.Notifications.Add(new Notification { Text = text, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            return null;
        }

        public string Activate(string email)
        {
            var u = FindUser(email);
            if (u == null) return "unknown user";
            u.Active = true;
            return null;
        }

        // online: the plant's link to the cloud; lan: whether the phone reaches the controller directly.
        public string SetOnline(string code, string on, bool lan = false)
        {
            var p = FindPlant(code);
            if (p == null) return "unknown plant";
            var v = on == "1" || on == "true" || on == "on";
            if (lan) p.Lan = v; else p.Online = v;
            return null;
        }

        public string Bind(string code, string password, string mac, string ip)
        {
            var p = FindPlant(code);
            if (p == null || p.Password != password) return "unknown plant or wrong password";
            p.Mac = mac;
            p.Ip = ip;
            return null;
        }

        public string PublishWebUi(string version)
        {
            if (string.IsNullOrEmpty(version) || !version.All(char.IsDigit)) return "version must be a number";
            WebUiOld.Add(WebUiVersion);
            WebUiVersion = version;
            return null;
        }

        public string Register(string name, string email, string password)
        {
            if (FindUser(email) != null) return "Email already registered";
            Users.Add(new User { Email = email, Password = password, Name = name, Hash = Sha(email + password) });
            return null;
        }

        public string NewPlant(User owner, int type, string name, string password)
        {
            var code = (Plants.Select(p => int.TryParse(p.Code, out var c) ? c : 0).DefaultIfEmpty(100100).Max() + 1).ToString();
            Plants.Add(new Plant { Code = code, Name = name, Type = type, Password = password, Online = false,
                Members = { new Member { Email = owner.Email, Role = 1, Status = 1 } } });
            return code;
        }

        public void RemoveUser(User u)
        {
            Users.Remove(u);
            Plants.RemoveAll(p => MemberOf(p, u)?.Role == 1);
            foreach (var p in Plants) p.Members.RemoveAll(m => m.Email == u.Email);
        }

        public string Dump() => JsonSerializer.Serialize(new { Users = Users.Select(u => new { u.Email, u.Name, u.Active, u.Notifications, u.Tokens, u.Events }),
            Plants, Mesh, WebUi = WebUiVersion }, new JsonSerializerOptions(opt) { WriteIndented = true });
    }
}
