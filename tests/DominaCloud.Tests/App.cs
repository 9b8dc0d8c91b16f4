using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Net.Http;
using Android.App;
using DominaCloud;
using StandInServers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DominaCloud.Tests
{
	// Runs the app as the example does: the stand-in servers, then MainApplication and SplashActivity
	// on the stand-in device, driven by touch commands; each start gets a data folder of its own.
	public static class App
	{
		public static Settings Servers { get; private set; }
		public static string Home { get; private set; }
		public static string FirstScreen { get; private set; }

		public static void StartServers()
		{
			// The running servers are stopped before the new ones start on the same offset.
			if (Servers != null)
				StandInServers.Servers.Stop();
			// SERVERS_OFFSET moves the servers' ports; without it the offset is 3000.
			Servers = StandInServers.Servers.Start(offset: int.Parse(Environment.GetEnvironmentVariable("SERVERS_OFFSET") ?? "3000"), dir: Path.Combine(Path.GetTempPath(), "dominacloud-tests"));
		}

		// A fresh phone (new data folder and device settings) with the app started on it.
		public static string Start(params string[] deviceSettings)
		{
			if (Servers == null)
				StartServers();
			// Device settings from the previous start are cleared, so one test's settings never
			// reach the next.
			foreach (var name in new[] { "ANDROID_WIFI", "ANDROID_SSID", "ANDROID_WIFI_SCAN", "ANDROID_ONLINE", "ANDROID_DENY", "ANDROID_LOCALE" })
				Environment.SetEnvironmentVariable(name, null);
			foreach (var setting in deviceSettings)
				Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1));
			// A new HOME per start gives an empty data folder; Restart keeps it, so saved files
			// survive a restart.
			Home = Directory.CreateTempSubdirectory("dominacloud-home").FullName;
			Environment.SetEnvironmentVariable("HOME", Home);
			return Restart();
		}

		// Starts the app again on the same phone.
		public static string Restart()
		{
			Device.Stop();
			NewProcess();
			Device.Start<MainApplication, SplashActivity>();
			FirstScreen = Device.Screen();
			return Do("waitfor TabbedActivity");
		}

		// Android runs each start in a new process: the app's static state (settings, file paths, cached tabs) starts over.
		static void NewProcess()
		{
			// Before the first start there is no app state to reset.
			if (Application.Context == null) return;
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
			// Open generic types are skipped, since their static fields cannot be set without type
			// arguments.
			foreach (var type in typeof(MainApplication).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
			{
				// Constants and readonly fields are left alone; the type initializer below sets
				// the readonly ones again.
				foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
					f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
				if (type.TypeInitializer == null) continue;
				// Reflection runs a type initializer once only; a call from emitted code runs it again.
				var init = new DynamicMethod("init", null, Type.EmptyTypes, type.Module, true);
				var il = init.GetILGenerator();
				il.Emit(OpCodes.Call, type.TypeInitializer);
				il.Emit(OpCodes.Ret);
				init.Invoke(null, null);
			}
		}

		public static string Do(string command) => Device.Execute(command);

		/// <summary>
		/// The Personal folder is HOME, as set by Start, so this reads the current phone's files.
		/// </summary>
		public static string Data(string file) => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), file));

		public static string Control(string path)
		{
			using (var http = new HttpClient())
				return http.PostAsync(Servers.ControlUrl + path, null).Result.Content.ReadAsStringAsync().Result;
		}
	}

	// Steps and checks the tests share.
	public static class Steps
	{
		public static void Shows(string text, string screen) => Assert.True(screen.Contains(text), "\"" + text + "\" not in:\n" + screen);

		public static void WaitUntil(Func<bool> done, string what, int seconds = 15)
		{
			// The condition is polled every 100 ms and is checked before the deadline, so a
			// condition met at the deadline still passes.
			for (var until = DateTime.Now.AddSeconds(seconds); !done(); System.Threading.Thread.Sleep(100))
				if (DateTime.Now > until) throw new TimeoutException(what);
		}

		// Runs the command while the cloud takes two seconds to answer; the screen that follows it.
		public static string CloudSlow(Func<string> command)
		{
			var held = new System.Threading.ManualResetEventSlim();
			// The thread signals only once it holds the lock, so the command cannot reach the
			// cloud before the hold begins.
			new System.Threading.Thread(() => { lock (StandInServers.Servers.State) { held.Set(); System.Threading.Thread.Sleep(2000); } }).Start();
			held.Wait();
			return command();
		}

		// Logs in to the cloud on the account tab; the screen that follows.
		public static string LogIn(string email, string password)
		{
			App.Do("tab 3");
			// Quoted, so a value of only spaces is typed as it stands.
			App.Do($"type txtUsername \"{email}\"");
			App.Do($"type txtPassword \"{password}\"");
			return App.Do("tap btnLogin");
		}
	}
}
