// Stand-in for AVE plant controllers (TS01, WBS, TS0X-ARM web servers and the AF927 alarm), one per seeded plant on
// its own loopback port: revealcode.php, loginapp.php (session cookie) and the home pages that need that session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static class Controllers
    {
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public static void Map(WebApplication app, State s)
        {
            app.Run(async ctx =>
            {
                Plant p;
                lock (s) p = s.Controllers.FirstOrDefault(x => x.Controller.Port + s.Offset == ctx.Connection.LocalPort);
                var c = p.Controller;
                // Off the phone's LAN the controller is reached only through the cloud relay, which marks its requests with Via.
                if (!p.Lan && !ctx.Request.Headers.ContainsKey("Via")) { ctx.Abort(); return; }
                string E(string x) => WebUtility.HtmlEncode(x);
                Task Page(int status, string body)
                {
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    return ctx.Response.WriteAsync($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(p.Name)} - {c.Devtype}</title></head><body>{body}</body></html>\n");
                }
                string sid = ctx.Request.Cookies["PHPSESSID"], who = null;
                lock (sessions) if (sid != null) sessions.TryGetValue(c.Port + "/" + sid, out who);
                switch (ctx.Request.Path.Value)
                {
                    case "/revealcode.php":
                        ctx.Response.ContentType = "text/xml; charset=utf-8";
                        await ctx.Response.WriteAsync($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<revealcode><macaddress>{p.Mac}</macaddress><devtype>{c.Devtype}</devtype></revealcode>\n");
                        break;
                    case "/loginapp.php" when ctx.Request.Method == "POST" && ctx.Request.HasFormContentType:
                        var f = await ctx.Request.ReadFormAsync();
                        if (f["password"] != c.Password || (c.User != null && f["user"] != c.User)) { await Page(401, "<p>Wrong user or password.</p>"); break; }
                        sid = Guid.NewGuid().ToString("N");
                        lock (sessions) sessions[c.Port + "/" + sid] = c.User ?? "user";
                        ctx.Response.Cookies.Append("PHPSESSID", sid, new CookieOptions { Path = "/", HttpOnly = true });
                        if (f["goto"].Count > 0) { ctx.Response.Redirect(f["goto"]); break; }
                        ctx.Response.ContentType = "text/plain";
                        await ctx.Response.WriteAsync("OK");
                        break;
                    case "/_TS01/main.php":
                    case "/main.php":
                    case "/":
                    case "/maintenance":
                        if (who != null)
                            await Page(200, $"<h1>{E(p.Name)}</h1><p>{c.Devtype} {p.Mac}</p><p>Logged in as {E(who)}</p>" +
                                (ctx.Request.Path.Value == "/maintenance" ? "<p>Maintenance</p>" : "<p>Plant home</p>"));
                        else if (c.Devtype == "AF927")
                            await Page(200, $"<h1>{E(p.Name)}</h1><form method=\"post\" action=\"loginapp.php\"><input type=\"hidden\" name=\"goto\" value=\"./\">" +
                                "<p><label>user <input name=\"user\"></label></p><p><label>password <input name=\"password\" type=\"password\"></label></p><button>Login</button></form>");
                        else
                            await Page(401, "<p>Session expired: log in again.</p>");
                        break;
                    default:
                        ctx.Response.StatusCode = 404;
                        break;
                }
            });
        }
    }
}
