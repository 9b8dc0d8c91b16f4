// Stand-in for the servers the app reaches on the network: the AVE cloud, the web-UI update server and the plant
// controllers, hosted on loopback with a self-signed certificate; this file starts them and serves the control endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandInServers
{
    public class Settings
    {
        public string CloudHost, UpdateHost, ControlUrl, CertFile, BundleFile;
        public Dictionary<string, string> Env = new Dictionary<string, string>();
        public List<string> Lines = new List<string>();
    }

    public class IotContext
    {
        public JsonElement Seed;
        public int Offset;
        public WebApplication Control;
        public Action<string, string, string, string> BindPlant;
        public Dictionary<string, string> Env;
    }

    // The caller (console program or test) decides when the servers stop, not the host's signal handling.
    class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(System.Threading.CancellationToken ct) => Task.CompletedTask;
    }

    public static partial class Servers
    {
        public const int CloudPort = 8443, UpdatePort = 8444, ControlPort = 8480;
        public static State State { get; private set; }
        static readonly List<WebApplication> apps = new List<WebApplication>();
        static bool log;

        static partial void StartIot(IotContext ctx);
        static partial void StopIot();

        [DllImport("libc", EntryPoint = "setenv")]
        static extern int setenv(string name, string value, int overwrite);

        public static Settings Start(string seedPath = null, int offset = 0, string dir = null, bool log = false)
        {
            Servers.log = log;
            seedPath ??= Path.Combine(AppContext.BaseDirectory, "seed.json");
            dir ??= Path.Combine(Path.GetTempPath(), "dominacloud-servers");
            Directory.CreateDirectory(dir);
            var s = new Settings { CloudHost = "127.0.0.1:" + (CloudPort + offset), UpdateHost = "127.0.0.1:" + (UpdatePort + offset),
                ControlUrl = "http://127.0.0.1:" + (ControlPort + offset) + "/control" };
            var cert = Certificate(dir, s);
            s.Env["DOMINACLOUD_CLOUD_HOST"] = s.CloudHost;
            s.Env["DOMINACLOUD_UPDATE_HOST"] = s.UpdateHost;
            s.Env["DOMINACLOUD_COOKIE_DOMAIN"] = "127.0.0.1";
            s.Env["SSL_CERT_FILE"] = s.BundleFile;
            var seed = JsonDocument.Parse(File.ReadAllText(seedPath)).RootElement;
            State = new State(seed, offset);

            var cloud = NewApp(k => k.Listen(IPAddress.Loopback, CloudPort + offset, l => l.UseHttps(cert)));
            Cloud.Map(cloud, State);
            var update = NewApp(k => k.Listen(IPAddress.Loopback, UpdatePort + offset, l => l.UseHttps(cert)));
            update.MapPost("/iot/ver.php", () => Results.Text(State.WebUiVersion));
            update.MapGet("/iot/ver{v}.zip", (string v) => v == State.WebUiVersion || State.WebUiOld.Contains(v)
                ? Results.File(WebUiZip(v), "application/zip") : Results.NotFound());
            var controllers = NewApp(k => { foreach (var p in State.Controllers) k.Listen(IPAddress.Loopback, p.Controller.Port + offset); });
            Controllers.Map(controllers, State);
            var control = NewApp(k => k.Listen(IPAddress.Loopback, ControlPort + offset));
            MapControl(control);
            s.Lines.Add($"AVE cloud (sinottico2.0 API, /Main, /access, UI)  https://{s.CloudHost}");
            s.Lines.Add($"Web-UI update server (/iot/ver.php, /iot/verN.zip) https://{s.UpdateHost}  version {State.WebUiVersion}");
            s.Lines.Add($"Control                                           {s.ControlUrl}/...");
            foreach (var p in State.Controllers)
                s.Lines.Add($"Controller {p.Controller.Devtype,-8} {p.Name,-16} code {p.Code}  127.0.0.1:{p.Controller.Port + offset}  user {p.Controller.User} password {p.Controller.Password}");
            StartIot(new IotContext { Seed = seed.TryGetProperty("iot", out var iot) ? iot : default, Offset = offset, Control = control,
                BindPlant = (code, pwd, mac, ip) => { lock (State) State.Bind(code, pwd, mac, ip); }, Env = s.Env });
            foreach (var e in s.Env)
            {
                Environment.SetEnvironmentVariable(e.Key, e.Value);
                if (!OperatingSystem.IsWindows()) setenv(e.Key, e.Value, 1);
            }
            foreach (var a in new[] { cloud, update, controllers, control }) { a.StartAsync().GetAwaiter().GetResult(); apps.Add(a); }

            return s;
        }

        public static void Stop()
        {
            StopIot();
            foreach (var a in apps) { a.StopAsync().GetAwaiter().GetResult(); ((IDisposable)a).Dispose(); }
            apps.Clear();
        }

        static WebApplication NewApp(Action<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions> listen)
        {
            var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            b.Logging.ClearProviders();
            b.Services.AddSingleton<IHostLifetime, NoLifetime>();
            b.WebHost.ConfigureKestrel(listen);
            var app = b.Build();
            app.Use(async (ctx, next) =>
            {
                await next();
                if (log) Console.WriteLine($"{ctx.Connection.LocalPort} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
            });
            return app;
        }

        // The certificate for 127.0.0.1/localhost is kept in dir and made anew when missing or near its end;
        // the bundle is the system CA bundle plus that certificate, for SSL_CERT_FILE.
        static X509Certificate2 Certificate(string dir, Settings s)
        {
            s.CertFile = Path.Combine(dir, "servers-cert.pem");
            s.BundleFile = Path.Combine(dir, "ca-bundle.pem");
            var keyFile = Path.Combine(dir, "servers-key.pem");
            X509Certificate2 cert = null;
            try { cert = X509Certificate2.CreateFromPemFile(s.CertFile, keyFile); } catch (Exception) { }
            if (cert == null || cert.NotAfter < DateTime.Now.AddDays(7))
            {
                using var rsa = RSA.Create(2048);
                var req = new CertificateRequest("CN=localhost, O=DominaCloud stand-in servers", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                san.AddDnsName("localhost");
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
                File.WriteAllText(s.CertFile, made.ExportCertificatePem() + "\n");
                File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem() + "\n");
                cert = X509Certificate2.CreateFromPemFile(s.CertFile, keyFile);
            }
            var system = "/etc/ssl/certs/ca-certificates.crt";
            var bundle = (File.Exists(system) ? File.ReadAllText(system).TrimEnd() + "\n" : "") + File.ReadAllText(s.CertFile);
            if (!File.Exists(s.BundleFile) || File.ReadAllText(s.BundleFile) != bundle) File.WriteAllText(s.BundleFile, bundle);
            return cert;
        }

        // ver{v}/ directory entry first (the app makes folders only from directory entries), then its pages.
        static byte[] WebUiZip(string v)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry($"ver{v}/");
                void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry($"ver{v}/{name}").Open()); w.Write(text); }
                Add("index.html", $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>AVE IoT {v}</title></head><body>" +
                    $"<h1>AVE IoT web UI {v}</h1><p id=\"plant\"></p><script>var q=location.search.substring(1).split('&');" +
                    "document.getElementById('plant').textContent='Plant '+q[0]+' '+q.slice(1).join(' ');</script></body></html>\n");
                Add("helpinstaller.html", $"<!DOCTYPE html><html><body><h1>AVE IoT installer help {v}</h1></body></html>\n");
            }
            return ms.ToArray();
        }

        static void MapControl(WebApplication app)
        {
            IResult Do(Func<string> act) { lock (State) { var err = act(); return err == null ? Results.Text("OK\n") : Results.Text(err + "\n", statusCode: 400); } }
            app.MapPost("/control/notify", (string email, string text) => Do(() => State.Notify(email, text)));
            app.MapPost("/control/activate", (string email) => Do(() => State.Activate(email)));
            app.MapPost("/control/online", (string code, string on) => Do(() => State.SetOnline(code, on)));
            app.MapPost("/control/lan", (string code, string on) => Do(() => State.SetOnline(code, on, true)));
            app.MapPost("/control/bind", (string code, string password, string mac, string ip) => Do(() => State.Bind(code, password, mac, ip)));
            app.MapPost("/control/webui", (string version) => Do(() => State.PublishWebUi(version)));
            app.MapGet("/control/state", () => { lock (State) return Results.Text(State.Dump(), "application/json"); });
        }
    }
}
