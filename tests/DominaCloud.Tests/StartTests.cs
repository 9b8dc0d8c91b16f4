/*
 * Starts the app under environment switches (Wi-Fi scan list, denied permissions, locale), drives
 * it with text commands through App.Do, and checks the screen dumps it returns against the app's
 * own data files. Token reads the messaging token from shared preferences, and Cloud fetches the
 * server's /state, so a test can see whether that token is registered or withdrawn. Settings turns
 * the settings file into a positional array for comparison. Each test begins with App.Start, and
 * App.Restart keeps the data written so far, which the persistence checks depend on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using NetworkLocation.Utility;
using Xunit;
using static DominaCloud.Tests.Steps;

namespace DominaCloud.Tests
{
	// Start, the settings tab, the IoT options, the log viewer.
	public class StartTests
	{
		/// <summary>
		/// Group 1 captures the text of the element named token up to the next "&lt;"; with no
		/// match the result is an empty string, which the later Contains checks would then test
		/// against.
		/// </summary>
		static string Token() => Regex.Match(App.Data("shared_prefs/com.google.firebase.messaging.xml"), "name=\"token\">([^<]+)<").Groups[1].Value;
		/// <summary>
		/// A fresh HttpClient per call, blocking on Result; callers only search the returned text
		/// for the token.
		/// </summary>
		static string Cloud()
		{
			using (var http = new System.Net.Http.HttpClient())
				return http.GetStringAsync(App.Servers.ControlUrl + "/state").Result;
		}
		/// <summary>
		/// Blank lines are dropped, so tests index only the non-empty lines, e.g. Settings()[4] is
		/// the language code, "en" or "it".
		/// </summary>
		static string[] Settings() => App.Data("settings").Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();

		// EmbeddedView.Sync, run by the tab screen's resume, unpacks the web UI under embedded/.
		static bool WebUiUnpacked()
		{
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "embedded");
			// Polls up to 100 times at 100 ms, about ten seconds, until embedded/ exists and holds
			// a subfolder whose name starts with "ver".
			for (int i = 0; i < 100 && !(Directory.Exists(dir) && Directory.GetDirectories(dir, "ver*").Any()); i++) Thread.Sleep(100);
			return Directory.GetDirectories(dir, "ver*").Any();
		}

		[Fact]
		public void FirstStartShowsTheSplashThenTheAccountTabAndScansWifi()
		{
			// The comma-separated list becomes the scan result, which is checked in the same order
			// below.
			var screen = App.Start("ANDROID_WIFI_SCAN=HomeWiFi,AVE-IOT-0001,Vicini");
			Assert.Contains("== SplashActivity ==", App.FirstScreen);
			Assert.Contains("BottomBar tabs: Plants | Notifications | Wi-Fi | [Account] | Settings", screen);
			Assert.Contains("semaphoreRED", screen);
			Assert.Contains("btnLogin", screen);
			// A first start writes exactly one Play Services line; the saved-credentials test
			// expects two after a second start.
			Assert.Single(App.Data("log.xml").Split('\n'), l => l.Contains("-Google Play Services is available."));
			Assert.Contains("\"IsRequestPermissionFirstTime\" value=\"true\"", App.Data("shared_prefs/MyAppPermission.xml"));
			Assert.Equal(new[] { "HomeWiFi", "AVE-IOT-0001", "Vicini" }, Wifi.WiFiNetworks);
			Assert.True(WebUiUnpacked());
			Assert.DoesNotContain("toast:", screen);
		}

		[Fact]
		public void StartWithSavedCredentialsLogsInFetchesNotificationsAndSendsTheToken()
		{
			App.Start();
			Assert.Contains("semaphoreGREEN", LogIn("mario.rossi@example.com", "casa1234"));
			var credentials = App.Data("credentials.xml");
			// Another phone with the same saved credentials: it has a token of its own, sent only by the start.
			App.Start();
			// Copying the first run's credentials into the fresh install makes the restart log in
			// by itself, with no login step.
			File.WriteAllText(Path.Combine(App.Home, "Documents", "credentials.xml"), credentials);
			// An 8-character random suffix makes the text unique, so finding it in tab 1 proves it
			// was fetched in this run.
			var text = "Start check " + Guid.NewGuid().ToString("N").Substring(0, 8);
			App.Control("/notify?email=mario.rossi@example.com&text=" + Uri.EscapeDataString(text));
			App.Restart();
			var screen = App.Do("waitfor \"[Plants]\"");
			Assert.Contains("semaphoreGREEN", screen);
			Assert.Contains("[Plants]", screen);
			Assert.Contains(text, App.Do("tab 1"));
			var token = Token();
			// Up to 50 tries at 100 ms, because the token upload can finish after the screen is
			// shown.
			for (int i = 0; i < 50 && !Cloud().Contains(token); i++) Thread.Sleep(100);
			Assert.Contains(token, Cloud());
			// Two lines: one from this App.Start and one from the restart.
			Assert.Equal(2, App.Data("log.xml").Split('\n').Count(l => l.Contains("Google Play Services")));
		}

		[Fact]
		public void PhoneLanguageIsUsedWhenSupportedElseEnglish()
		{
			Assert.Contains("BottomBar tabs: Impianti | Notifiche | Wi-Fi | [Account] | Impostazioni", App.Start("ANDROID_LOCALE=it_IT"));
			Assert.Contains("TextView#language \"Italiano\"", App.Do("tab 4"));
			// German is not offered, so the labels and the language row fall back to English.
			Assert.Contains("BottomBar tabs: Plants | Notifications | Wi-Fi | [Account] | Settings", App.Start("ANDROID_LOCALE=de"));
			Assert.Contains("TextView#language \"English\"", App.Do("tab 4"));
		}

		[Fact]
		public void DeniedPermissionsGiveTheirToastKoAndNoScan()
		{
			var screen = App.Start("ANDROID_DENY=ACCESS_FINE_LOCATION,ACCESS_COARSE_LOCATION", "ANDROID_WIFI_SCAN=HomeWiFi,Vicini");
			Assert.Contains("toast: Without the location and storage permissions", screen);
			Assert.Empty(Wifi.WiFiNetworks);
			Assert.Contains("TextView#permission \"KO\"", App.Do("tab 4"));
			// Location is asked again at the next start: allowed this time, the scan works.
			Environment.SetEnvironmentVariable("ANDROID_DENY", null);
			App.Restart();
			Assert.Equal(new[] { "HomeWiFi", "Vicini" }, Wifi.WiFiNetworks);
			// Only storage refused: the scan works, the label still says KO, and the request is not asked again.
			screen = App.Start("ANDROID_DENY=WRITE_EXTERNAL_STORAGE", "ANDROID_WIFI_SCAN=HomeWiFi,Vicini");
			Assert.Contains("toast: Without the location", screen);
			Assert.Equal(new[] { "HomeWiFi", "Vicini" }, Wifi.WiFiNetworks);
			Assert.Contains("TextView#permission \"KO\"", App.Do("tab 4"));
			// With only storage refused, the restart asks nothing again, so no toast appears, yet
			// the label stays KO.
			Assert.DoesNotContain("toast:", App.Restart());
			Assert.Contains("TextView#permission \"KO\"", App.Do("tab 4"));
		}

		[Fact]
		public void SettingsTabSwitchesLanguageAndLinksPersist()
		{
			App.Start();
			LogIn("anna.bianchi@example.com", "anna1234");
			var token = Token();
			Assert.Contains(token, Cloud());
			var screen = App.Do("tab 4");
			Assert.Contains("SwitchCompat#setNotification [x]", screen);
			Assert.Contains("TextView#permission \"OK\"", screen);
			App.Do("check setNotification off");
			Assert.DoesNotContain(token, Cloud());
			App.Do("check setNotification on");
			Assert.Contains(token, Cloud());
			App.Do("check setRotation on");
			App.Do("check setConnection off");
			// Eleven values compared by position after the two switches above; index 4 is the
			// language code.
			Assert.Equal(new[] { "True", "False", "True", "False", "en", "True", "False", "True", "False", "0", "0" }, Settings());
			Assert.Contains("[browser opens https://" + App.Servers.CloudHost + "/sinottico2.0/UI/faq.php]", App.Do("tap faq"));
			App.Do("back");
			Assert.Contains("/sinottico2.0/UI/contacts.php]", App.Do("tap contacts"));
			App.Do("back");
			Assert.Contains("/sinottico2.0/UI/privacy-policy.php]", App.Do("tap privacy"));
			App.Do("back");
			screen = App.Do("tap language");
			Assert.Contains("== KeyValueSelectActivity ==", screen);
			Assert.Contains("[1] ", screen);
			// Row 1 of the language list is the one that turns the tab labels Italian.
			screen = App.Do("row listFiles 1");
			Assert.Contains("== TabbedActivity ==", screen);
			Assert.Contains("BottomBar tabs: Impianti | Notifiche | Wi-Fi | Account | [Impostazioni]", screen);
			Assert.Contains("SwitchCompat#setRotation [x] \"Ricarica la pagina quando lo schermo ruota\"", screen);
			Assert.Equal("it", Settings()[4]);

			screen = App.Restart();
			Assert.Contains("[Impianti]", screen);
			screen = App.Do("tab 4");
			Assert.Contains("SwitchCompat#setRotation [x]", screen);
			Assert.Contains("SwitchCompat#setNotification [x]", screen);
			Assert.Contains("SwitchCompat#setConnection [ ]", screen);
			Assert.Contains("TextView#language \"Italiano\"", screen);
			App.Do("check setNotification off");
			App.Restart();
			Assert.Contains("SwitchCompat#setNotification [ ]", App.Do("tab 4"));
			// The half-second pause gives the restart time to withdraw the token before the cloud
			// is checked.
			Thread.Sleep(500);
			Assert.DoesNotContain(token, Cloud());
		}

		[Fact]
		public void IotOptionsPersistAndTheDebugVersionWantsItsPin()
		{
			App.Start();
			App.Do("tab 4");
			var screen = App.Do("tap groupRow");
			Assert.Contains("SwitchCompat#expert [x]", screen);
			Assert.Contains("ImageButton#backbtn", screen);
			App.Do("check expert off");
			App.Do("check discard_webview on");
			// Turning grouping on shows its default choice before any row is picked.
			Assert.Contains("TextView#txt_group_mode \"By device family\"", App.Do("check group_mode on"));
			screen = App.Do("tap GroupModeChoose");
			Assert.Contains("== KeyValueSelectActivity ==", screen);
			Assert.Contains("\"By room\"", screen);
			Assert.Contains("TextView#txt_group_mode \"By room\"", App.Do("row listFiles 1"));

			screen = App.Do("check debug on");
			Assert.Contains("-- dialog: Web UI version (debug) --", screen);
			// 123456 is refused: the switch falls back to off.
			App.Do("type \"Password\" 123456");
			App.Do("type \"Version (e.g. 120)\" 121");
			screen = App.Do("dialog OK");
			Assert.Contains("toast: Wrong password.", screen);
			Assert.Contains("SwitchCompat#debug [ ]", screen);
			// The right password with no version sets none.
			App.Do("check debug on");
			App.Do("type \"Password\" 222222");
			Assert.Contains("SwitchCompat#debug [ ]", App.Do("dialog OK"));
			App.Do("check debug on");
			App.Do("type \"Password\" 222222");
			App.Do("type \"Version (e.g. 120)\" 121");
			screen = App.Do("dialog OK");
			Assert.Contains("toast: Web UI version changed.", screen);
			Assert.Contains("TextView#lbldebug \"Web UI version (debug) v.121\"", screen);
			// Skip(7) leaves the last four lines; the third is the 121 typed in the dialog.
			Assert.Equal(new[] { "False", "True", "121", "2" }, Settings().Skip(7));

			App.Restart();
			App.Do("tab 4");
			screen = App.Do("tap groupRow");
			Assert.Contains("SwitchCompat#expert [ ]", screen);
			Assert.Contains("SwitchCompat#discard_webview [x]", screen);
			Assert.Contains("SwitchCompat#group_mode [x]", screen);
			Assert.Contains("TextView#txt_group_mode \"By room\"", screen);
			Assert.Contains("TextView#lbldebug \"Web UI version (debug) v.121\"", screen);
			// Turning the debug version off needs no PIN; turning grouping off hides its row.
			screen = App.Do("check debug off");
			Assert.Contains("TextView#lbldebug \"Web UI version (debug)\"", screen);
			Assert.DoesNotContain("GroupModeChoose", App.Do("check group_mode off"));
			// Skip(9) leaves the last two lines, which held "121" and "2" above; turning debug and
			// grouping off sets both to 0.
			Assert.Equal(new[] { "0", "0" }, Settings().Skip(9));
		}

		[Fact]
		public void LogViewerShowsTheLogLinesNewestFirst()
		{
			App.Start();
			App.Restart();
			Assert.DoesNotContain("logRow", App.Do("tab 4"));
			// Device.Post runs the start on the UI thread; the log viewer is opened directly
			// because the settings tab shows no log row.
			Device.Post(() => Device.CurrentActivity.StartActivity(new Intent(Device.CurrentActivity, typeof(LogViewerActivity))));
			var screen = App.Do("screen");
			Assert.Contains("== LogViewerActivity ==", screen);
			var rows = screen.Split('\n').Where(l => l.Contains("TextView#log_body")).ToList();
			// One row for App.Start and one for App.Restart, each logging the Play Services check.
			Assert.Equal(2, rows.Count);
			Assert.All(rows, r => Assert.Contains("-Google Play Services is available.", r));
			Assert.Contains("== TabbedActivity ==", App.Do("back"));
		}

		[Fact]
		public void LogKeepsAtMostAHundredLines()
		{
			App.Start();
			// Filling the log to its limit of 100 makes the restart's new line push one saved line
			// out.
			AddressBookManager.SaveGeoFencingLog(Enumerable.Range(0, 100).Select(i => "old " + i).ToList());
			App.Restart();
			var log = AddressBookManager.GetGeoFencingLog();
			Assert.Equal(100, log.Count);
			Assert.Contains("Google Play Services is available.", log[0]);
			// The new line sits at index 0 and the saved list is treated as newest first: "old
			// 99", last in the saved list, is dropped, leaving "old 98" at index 99.
			Assert.Equal("old 98", log[99]);
		}
	}
}
