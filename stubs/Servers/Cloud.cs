// Stand-in for the AVE cloud: the sinottico2.0 API (getinfo.php commands, getinfoAPP.php, setUtentiAPP.php,
// changeplantname.php, set/getMeshInfo.php), POST /Main, the /access relay to a plant's controller and the account web pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static class Cloud
    {
        static State S;
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        const string Api = "/sinottico2.0/API/";

        public static void Map(WebApplication app, State s)
        {
            S = s;
            app.MapGet(Api + "getinfo.php", ctx => Reply(ctx, GetInfo));
            app.MapGet(Api + "getinfoAPP.php", ctx => Reply(ctx, NewPlantCode));
            app.MapGet(Api + "changeplantname.php", ctx => Reply(ctx, Rename));
            app.MapGet(Api + "setMeshInfo.php", ctx => Reply(ctx, SetMesh));
            app.MapGet(Api + "getMeshInfo.php", ctx => Reply(ctx, GetMesh));
            app.MapGet("/sinottico2.0/setUtentiAPP.php", ctx => Reply(ctx, Register));
            app.MapPost("/Main", async ctx =>
            {
                if (!ctx.Request.HasFormContentType) { ctx.Response.StatusCode = 400; return; }
                var f = await ctx.Request.ReadFormAsync();
                string sid = null;
                lock (S)
                    if (f["operation"] == "getSystem" && S.FindPlant(f["id_impianto"]) != null)
                        S.Systems[sid = Guid.NewGuid().ToString("N")] = f["id_impianto"];
                if (sid == null) ctx.Response.StatusCode = 404;
                else await ctx.Response.WriteAsJsonAsync(new { systemId = sid });
            });
            app.Map("/access/{**path}", (HttpContext ctx, string path) =>
            {
                string code = null;
                lock (S) S.Systems.TryGetValue(ctx.Request.Cookies["systemId"] ?? "", out code);
                return Relay(ctx, code, "/access/", path);
            });
            app.Map("/remote/{code}/{**path}", (HttpContext ctx, string code, string path) => Relay(ctx, code, $"/remote/{code}/", path));
            app.MapMethods("/sinottico2.0/UI/{page}", new[] { "GET", "POST" }, Ui);
        }

        // The app sends values unescaped in insertion order; decode %XX only, so '+' stays '+'.
        static Dictionary<string, string> Query(HttpContext ctx)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in (ctx.Request.QueryString.Value ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf('=');
                d[Un(i < 0 ? part : part[..i])] = i < 0 ? "" : Un(part[(i + 1)..]);
            }
            return d;
        }

        static string Un(string x) { try { return Uri.UnescapeDataString(x); } catch (UriFormatException) { return x; } }

        static string G(this Dictionary<string, string> q, string k) => q.TryGetValue(k, out var v) ? v : null;

        static Task Reply(HttpContext ctx, Func<Dictionary<string, string>, HttpContext, (int, string)> handler)
        {
            int status; string body;
            lock (S) (status, body) = handler(Query(ctx), ctx);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = (body.StartsWith("{") || body.StartsWith("[") ? "application/json" : "text/plain") + "; charset=utf-8";
            return ctx.Response.WriteAsync(body);
        }

        static readonly JsonSerializerOptions relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static string Json(object o) => JsonSerializer.Serialize(o, relaxed);
        static (int, string) Ok(object o) => (200, Json(o));
        static readonly (int, string) Refused = (403, "");

        // hash = sha256hex(storedHash|ts|salt), ts a FILETIME at most ten minutes away from now.
        static bool Signed(Dictionary<string, string> q, string storedHash)
        {
            if (!long.TryParse(q.G("ts"), out var ts) || ts < 0) return false;
            try { if (Math.Abs((DateTime.UtcNow - DateTime.FromFileTimeUtc(ts)).TotalMinutes) > 10) return false; }
            catch (ArgumentException) { return false; }
            return q.G("hash") == State.Sha(storedHash + "|" + q.G("ts") + "|" + State.Salt);
        }

        static User Auth(Dictionary<string, string> q) => S.FindUser(q.G("email")) is User u && u.Active && Signed(q, u.Hash) ? u : null;

        static Plant Visible(User u, string mac) => S.Plants.FirstOrDefault(p => p.Mac != "" && string.Equals(p.Mac, mac, StringComparison.OrdinalIgnoreCase) && S.Sees(p, u));

        static (int, string) GetInfo(Dictionary<string, string> q, HttpContext ctx)
        {
            var cmd = q.G("command");
            if (cmd == "checkuser3")
            {
                var who = S.FindUser(q.G("email"));
                if (who == null) return Ok(new { login = "KO", result = "UserNotExists" });
                if (!Signed(q, who.Hash)) return Ok(new { login = "KO", result = "AuthFail" });
                return Ok(who.Active ? new { login = "OK", result = "OK" } : new { login = "KO", result = "Inactive" });
            }
            var u = Auth(q);
            if (u == null) return Refused;
            switch (cmd)
            {
                case "setToken":
                    if (!string.IsNullOrEmpty(q.G("tokenValue")) && !u.Tokens.Contains(q.G("tokenValue"))) u.Tokens.Add(q.G("tokenValue"));
                    return Ok(new { result = "OK" });
                case "delToken":
                    if (string.IsNullOrEmpty(q.G("tokenValue"))) u.Tokens.Clear(); else u.Tokens.Remove(q.G("tokenValue"));
                    return Ok(new { result = "OK" });
                case "GetNotifications":
                    return (200, string.Join(",", u.Notifications.Select(n => Json(new { TestoNotifica = n.Text, NotifDate = n.Date, Letto = n.Read ? "1" : "0" }))));
                case "MarkNotificationsRead":
                    u.Notifications.ForEach(n => n.Read = true);
                    return Ok(new { result = "OK" });
                case "DeleteAllNotifications":
                    u.Notifications.Clear();
                    return Ok(new { result = "OK" });
                case "gpsenter":
                case "gpsexit":
                    if (Visible(u, q.G("mac")) is not Plant gp) return (404, "");
                    u.Events.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {cmd} {gp.Code}");
                    return Ok(new { result = "OK" });
                case "url":
                    if (Visible(u, q.G("mac")) is not Plant rp) return (404, "");
                    return Ok(new { Url = $"https://{ctx.Request.Host}/remote/{rp.Code}" });
                case "listext3":
                    return Ok(S.Plants.Where(p => S.MemberOf(p, u) != null).Select(p =>
                    {
                        var m = S.MemberOf(p, u);
                        var master = p.Master == null ? null : S.FindPlant(p.Master);
                        var slaves = S.Plants.Where(x => x.Master == p.Code).ToList();
                        return new Dictionary<string, string>
                        {
                            ["Nome"] = p.Name, ["MAC"] = p.Mac, ["IP"] = S.PlantIp(p), ["Tipo"] = p.Type.ToString(),
                            ["Latitude"] = p.Lat, ["Longitude"] = p.Lon, ["Status"] = p.Online ? "1" : "0",
                            ["Geolocalization"] = m.Geo ? "1" : "0", ["Notifications"] = m.Notifications ? "1" : "0",
                            ["Role"] = m.Role.ToString(), ["UserStatus"] = m.Status.ToString(), ["Impianto"] = p.Code,
                            ["idmasters"] = master?.Code, ["idmastersDescription"] = master?.Name,
                            ["idslaves"] = slaves.Count > 0 ? string.Join(",", slaves.Select(x => x.Code)) : null,
                            ["idslavesDescription"] = slaves.Count > 0 ? string.Join(",", slaves.Select(x => x.Name)) : null,
                        };
                    }).ToList());
            }
            return (400, "KO,Unknown command");
        }

        static (int, string) NewPlantCode(Dictionary<string, string> q, HttpContext ctx)
        {
            var u = Auth(q);
            if (u == null) return Refused;
            if (q.G("command") != "setNewPlantCode") return (400, "KO,Unknown command");
            if (!int.TryParse(q.G("plantType"), out var type) || type < 0 || type > 3) return (200, "KO,Invalid plant type");
            if (string.IsNullOrWhiteSpace(q.G("plantName"))) return (200, "KO,Missing plant name");
            if ((q.G("plantPassword") ?? "").Length < 6) return (200, "KO,Password too short");
            return (200, "OK," + S.NewPlant(u, type, q.G("plantName"), q.G("plantPassword")));
        }

        static (int, string) Rename(Dictionary<string, string> q, HttpContext ctx)
        {
            var u = Auth(q);
            if (u == null) return Refused;
            var p = S.FindPlant(q.G("plantCode"));
            var name = q.G("newPlantName") ?? "";
            if (p == null || S.MemberOf(p, u)?.Role != 1 || !Regex.IsMatch(name, "^[A-Za-z0-9 _-]{1,14}$")) return Ok(new { result = "KO" });
            p.Name = name;
            return Ok(new { result = "OK" });
        }

        static (int, string) SetMesh(Dictionary<string, string> q, HttpContext ctx)
        {
            var u = Auth(q);
            if (u == null) return Refused;
            // A plant saved from a search or by address has no mesh data yet: the router's MAC is enough.
            if (string.IsNullOrEmpty(q.G("mac"))) return Ok(new { result = "KO" });
            var m = S.Mesh.FirstOrDefault(x => string.Equals(x.RnMac, q.G("mac"), StringComparison.OrdinalIgnoreCase));
            if (m != null && m.Owner != u.Email && Visible(u, m.RnMac) == null) return Ok(new { result = "KO" });
            if (m == null) S.Mesh.Add(m = new Mesh { RnMac = q.G("mac"), Owner = u.Email });
            m.MeshId = q.G("meshId"); m.Ssid = q.G("ssid"); m.Pwd = q.G("pwd"); m.Ip = q.G("ip"); m.Name = q.G("name");
            m.HasRouter = q.G("hasRouter") == "1" || q.G("hasRouter") == "true";
            return Ok(new { result = "OK" });
        }

        static (int, string) GetMesh(Dictionary<string, string> q, HttpContext ctx)
        {
            var u = Auth(q);
            if (u == null) return Refused;
            var m = S.Mesh.FirstOrDefault(x => string.Equals(x.RnMac, q.G("mac"), StringComparison.OrdinalIgnoreCase));
            if (m == null || (m.Owner != u.Email && Visible(u, m.RnMac) == null)) return (404, "");
            return Ok(new { Ssid = m.Ssid, Pwd = m.Pwd, MeshID = m.MeshId, RNMac = m.RnMac, IpAddress = m.Ip, HasRouter = m.HasRouter, NomeImpianto = m.Name });
        }

        // data = email|password with every character shifted by +1; no hash. The new user stays inactive until activated.
        static (int, string) Register(Dictionary<string, string> q, HttpContext ctx)
        {
            if (q.G("IDUtente") != "-1") return (200, "KO,Unsupported request");
            // data is the last value (a password's '%' arrives as '&'): take it up to the trailing '&'.
            var raw = ctx.Request.QueryString.Value ?? "";
            int at = raw.IndexOf("&data=");
            var data = at < 0 ? "" : Un(raw[(at + 6)..].TrimEnd('&'));
            var plain = new string(data.Select(c => (char)(c - 1)).ToArray());
            int bar = plain.IndexOf('|');
            var (email, password, name) = (bar < 0 ? "" : plain[..bar], bar < 0 ? "" : plain[(bar + 1)..], q.G("Nome") ?? "");
            if (!Regex.IsMatch(email, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,3})+)$")) return (200, "KO,Invalid e-mail address");
            if (password.Length < 6 || password.Contains('&')) return (200, "KO,Invalid password");
            if (name.Trim() == "") return (200, "KO,Missing name");
            var err = S.Register(name, email, password);
            return (200, err == null ? "OK" : "KO," + err);
        }

        // The controller's own protocol through the cloud; prefix is where the relay is mounted (for redirects).
        static async Task Relay(HttpContext ctx, string code, string prefix, string path)
        {
            int port;
            lock (S)
            {
                var p = code == null ? null : S.FindPlant(code);
                port = p?.Controller != null && p.Online ? p.Controller.Port + S.Offset : 0;
            }
            if (port == 0) { ctx.Response.StatusCode = 502; return; }
            var req = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), $"http://127.0.0.1:{port}/{path}{ctx.Request.QueryString}");
            if (ctx.Request.ContentLength > 0 || ctx.Request.ContentType != null)
            {
                req.Content = new StreamContent(ctx.Request.Body);
                if (ctx.Request.ContentType != null) req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
            }
            req.Headers.Via.Add(new System.Net.Http.Headers.ViaHeaderValue("1.1", "ave-cloud"));
            var cookies = string.Join("; ", ctx.Request.Cookies.Where(c => c.Key != "systemId").Select(c => c.Key + "=" + c.Value));
            if (cookies != "") req.Headers.Add("Cookie", cookies);
            HttpResponseMessage res;
            try { res = await http.SendAsync(req); }
            catch (HttpRequestException) { ctx.Response.StatusCode = 502; return; }
            ctx.Response.StatusCode = (int)res.StatusCode;
            if (res.Content.Headers.ContentType != null) ctx.Response.ContentType = res.Content.Headers.ContentType.ToString();
            if (res.Headers.TryGetValues("Set-Cookie", out var sc)) ctx.Response.Headers.SetCookie = sc.ToArray();
            if (res.Headers.Location is Uri loc) ctx.Response.Headers.Location = loc.OriginalString.StartsWith("/") ? prefix + loc.OriginalString[1..] : loc.OriginalString;
            await res.Content.CopyToAsync(ctx.Response.Body);
        }

        // The account pages the app opens in the browser: a small form, answered from the state.
        static async Task Ui(HttpContext ctx, string page)
        {
            var f = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            string F(string k) => f?[k].ToString() ?? "";
            string E(string x) => WebUtility.HtmlEncode(x);
            string Form(string title, params string[] fields) => $"<h1>{title}</h1><form method=\"post\">" +
                string.Concat(fields.Select(x => $"<p><label>{x} <input name=\"{x}\" type=\"{(x.Contains("password") ? "password" : "text")}\"></label></p>")) +
                "<button type=\"submit\">OK</button></form>";
            string body;
            lock (S)
            {
                var u = S.FindUser(F("email"));
                bool cred = u != null && u.Active && u.Hash == State.Sha(u.Email + F("password"));
                switch (page)
                {
                    case "faq.php": body = "<h1>FAQ</h1><p>To see a plant in the app, log in with the account the plant was shared with.</p>"; break;
                    case "contacts.php": body = "<h1>Contacts</h1><p>AVE customer service</p>"; break;
                    case "privacy-policy.php": body = "<h1>Privacy policy</h1><p>Your e-mail address and plant data are used only to provide the service.</p>"; break;
                    case "recoverPassword.php":
                        if (f == null) body = Form("Recover password", "email");
                        else if (u == null) body = "<p>Unknown e-mail address.</p>";
                        else { u.Events.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} password recovery mail"); body = $"<p>Instructions were sent to {E(u.Email)}.</p>"; }
                        break;
                    case "cambioPassword.php":
                        if (f == null) body = Form("Change password", "email", "password", "newpassword");
                        else if (!cred || F("newpassword").Length < 6) body = "<p>Wrong credentials or new password too short.</p>";
                        else { u.Password = F("newpassword"); u.Hash = State.Sha(u.Email + u.Password); body = "<p>Password changed.</p>"; }
                        break;
                    case "deleteAccount.php":
                        if (f == null) body = Form("Delete account", "email", "password");
                        else if (!cred) body = "<p>Wrong credentials.</p>";
                        else { S.RemoveUser(u); body = "<p>Account deleted.</p>"; }
                        break;
                    case "listImpianti.php":
                        if (!cred) { body = (f == null ? "" : "<p>Wrong credentials.</p>") + Form("My plants", "email", "password"); break; }
                        if (S.FindPlant(F("code")) is Plant ip && S.MemberOf(ip, u) is Member im && im.Role != 1 && im.Status == 0)
                            im.Status = F("answer") == "accept" ? 1 : 9;
                        string Hidden(Plant p, string answer) => $"<form method=\"post\" style=\"display:inline\"><input type=\"hidden\" name=\"email\" value=\"{E(u.Email)}\">" +
                            $"<input type=\"hidden\" name=\"password\" value=\"{E(F("password"))}\"><input type=\"hidden\" name=\"code\" value=\"{p.Code}\">" +
                            $"<button name=\"answer\" value=\"{answer}\">{answer}</button></form>";
                        body = "<h1>My plants</h1><table><tr><th>Code</th><th>Name</th><th>Role</th><th>State</th></tr>" + string.Concat(S.Plants
                            .Where(p => S.MemberOf(p, u) != null).Select(p => (p, m: S.MemberOf(p, u))).Select(x =>
                            $"<tr><td>{x.p.Code}</td><td>{E(x.p.Name)}</td><td>{(x.m.Role == 1 ? "owner" : "guest")}</td><td>" +
                            (x.m.Status == 0 ? "invitation " + Hidden(x.p, "accept") + Hidden(x.p, "refuse") : x.m.Status == 9 ? "refused" : "active") + "</td></tr>")) + "</table>";
                        break;
                    default: ctx.Response.StatusCode = 404; return;
                }
            }
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>AVE Cloud</title></head><body>{body}</body></html>\n");
        }
    }
}
