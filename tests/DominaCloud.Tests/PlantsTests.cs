using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using StandInServers;
using Xunit;
using static DominaCloud.Tests.Steps;

namespace DominaCloud.Tests
{
	// The plant list and the controllers: opened on the LAN or through the cloud relay, logged in,
	// favourite, web view and map, removed, added by address, created in the cloud; driven as a person does.
	public class PlantsTests
	{
		/// <summary>
		/// The failure message carries the whole screen, so a failing run shows what was there
		/// instead.
		/// </summary>
		static void Hides(string text, string screen) => Assert.False(screen.Contains(text), "\"" + text + "\" in:\n" + screen);
		static string S(int id) => Application.Context.Resources.GetString(id);

		// A loading overlay may cover the screen for a moment after a list load: like a person, wait for it to go.
		static string Do(string command)
		{
			// A reply starting "! no " is asked again every 200 ms for up to 10 s; any other reply
			// starting "!", or "! no " still there at the deadline, fails the test.
			var screen = App.Do(command);
			for (var until = DateTime.Now.AddSeconds(10); screen.StartsWith("! no ") && DateTime.Now < until; Thread.Sleep(200))
				screen = App.Do(command);
			Assert.False(screen.StartsWith("!"), screen);
			return screen;
		}

		// The screen once it shows the text (a toast or a page that comes after the command's screen).
		static string Until(string text, string screen) => screen.Contains(text) ? screen : Do($"waitfor \"{text}\"");
		static void Toast(int id, string screen) => Shows(S(id), Until(S(id), screen));

		// The loopback address of a seeded controller, as the servers list it.
		static string Address(string plant) => Regex.Match(App.Servers.Lines.First(l => l.StartsWith("Controller") && l.Contains(" " + plant + " ")), @"127\.0\.0\.1:\d+").Value;

		/// <summary>
		/// The control server must answer exactly "OK\n"; every caller that takes a controller off
		/// the LAN puts it back in a finally.
		/// </summary>
		static void Lan(string code, bool on) => Assert.Equal("OK\n", App.Control($"/lan?code={code}&on={(on ? 1 : 0)}"));

		/// <summary>
		/// Steps.LogIn is named in full because this method hides the statically imported one.
		/// Waiting for a plant name lets another account show that its own list has loaded.
		/// </summary>
		static string LogIn(string email = "mario.rossi@example.com", string password = "casa1234", string plant = "Villa Mare")
		{
			Shows("semaphoreGREEN", Steps.LogIn(email, password));
			Do("tab 0");
			return Do($"waitfor \"{plant}\"");
		}

		// Fills the controller login form that is on the screen and waits for the plant's page.
		static string Login(string user, string password, string expect = "Logged in as ")
		{
			Do("waitfor LoginActivity");
			Do("type username " + user);
			Do("type password " + password);
			return Until(expect, Do("tap loginButton"));
		}

		/// <summary>
		/// Tab 2 is Wi-Fi. The button picks the kind of device, and the returned screen is the one
		/// after Confirm.
		/// </summary>
		static string ByAddress(string button, string address)
		{
			Do("tab 2");
			Do("tap " + button);
			Do($"type EditText \"{address}\"");
			return Do("dialog Confirm");
		}

		static string Row(string screen, string plant)
		{
			// The text after the plant's name, up to the next cell, is its row. A plant not shown
			// gives an empty row, and with the name shown twice the first row is used.
			var parts = screen.Split($"txtName \"{plant}\"");
			return parts.Length > 1 ? parts[1].Split("LinearLayout#cell")[0] : "";
		}

		// The list once the plant's row shows its star (the list reloads when the tab screen comes back).
		static string ListWithStar(string plant)
		{
			string screen = null;
			// screen is set inside the condition, so the screen returned is the one that passed
			// it.
			WaitUntil(() => Row(screen = Do("screen"), plant).Contains("btnFavourite"), plant + "'s star");
			return screen;
		}

		// Index, among the stars shown, of the plant's star.
		static int Star(string screen, string plant) => screen.Split("LinearLayout#cell").TakeWhile(row => !row.Contains($"txtName \"{plant}\"")).Count(row => row.Contains("btnFavourite"));

		[Fact]
		public void PlantsTabMergesTheCloudPlantsAndTheLocalIotPlantsAndSendsTheWaitingOnes()
		{
			App.Start();
			LogIn();
			// An IoT router plant saved on the phone by its address waits to be sent to the cloud.
			Until("Save and open", ByAddress("button_locale", "127.0.0.4"));
			Do("dialog \"Save and open\"");
			Do("waitfor ReloadingWebViewActivity");
			Do("back");
			Do("tab 0");
			var screen = Do("waitfor \"AVE IoT Plant - ROUTER\"");
			try
			{
				foreach (var text in new[] { "Villa Mare", "TS01 touch screen", "Casa Milano", "Web server", "Ufficio", "txtMaster \"Ufficio Allarme\"",
					"Allarme Casa", "Burglar alarm", "cloud_disconnected", "Casa IoT", "AVE IoT Wireless", "TrashContainer" })
					Shows(text, screen);
				// A pending invitation shows its panel instead of a row; a refused one is left out.
				Shows("tvInviti \"" + S(Resource.String.inviti_istruzioni) + "\"", screen);
				Hides("\"Casa Anna\"", screen);
				Hides("Seconda Casa", screen);
				var book = App.Data("addressbook.xml");
				foreach (var code in new[] { "100101", "100102", "100103", "100105", "100106", "100107" })
					Assert.Contains($"<Impianto>{code}</Impianto>", book);
				Assert.DoesNotContain("<Impianto>100108</Impianto>", book);
				WaitUntil(() => App.Data("iotbook.xml").Contains("<mustSendToCloud>false</mustSendToCloud>"), "the IoT plant sent to the cloud");
				// These tests read and change Servers.State only under its lock.
				lock (Servers.State)
					Assert.Contains(Servers.State.Mesh, m => m.RnMac == "AC:67:B2:00:00:21" && m.Ip == "127.0.0.4" && m.HasRouter && m.Owner == "mario.rossi@example.com");
				Shows("browser opens https://" + App.Servers.CloudHost + "/sinottico2.0/UI/listImpianti.php", Do("tap tvInviti"));
			}
			finally { lock (Servers.State) Servers.State.Mesh.RemoveAll(m => m.RnMac == "AC:67:B2:00:00:21"); }
		}

		[Fact]
		public void OfflinePhoneSaysSoAndLoadsNoPlants()
		{
			App.Start("ANDROID_ONLINE=off");
			var screen = Do("tab 0");
			Toast(Resource.String.avm_err_devoffline, screen);
			Shows("no rows", Do("screen"));
		}

		[Fact]
		public void TappingAPlantAsksForItsPasswordOnceThenLogsInWithTheSavedOne()
		{
			App.Start();
			LogIn();
			Do("tap \"Casa Milano\"");
			var form = Do("waitfor LoginActivity");
			Shows("Switch#saveswitch [x]", form);
			Shows("namedevice \"Casa Milano\"", form);
			Shows("Casa Milano WBS 00:0E:C4:10:01:02 Logged in as admin", Login("admin", "wbs12345"));
			Do("back");
			Do("tap \"Casa Milano\"");
			var page = Do("waitfor WebViewActivity");
			Hides("LoginActivity", page);
			Shows("Logged in as admin", Until("Logged in as admin", page));
		}

		[Fact]
		public void ControllerOffThePhonesLanIsOpenedThroughTheCloudRelay()
		{
			App.Start();
			LogIn();
			Lan("100102", false);
			try
			{
				Do("tap \"Casa Milano\"");
				var page = Login("admin", "wbs12345");
				// The relay finds the plant by the systemId cookie the app got from /Main and handed to the web view.
				Shows($"WebView#webView \"https://{App.Servers.CloudHost}/access/main.php\"", page);
				Shows("Casa Milano WBS 00:0E:C4:10:01:02 Logged in as admin", page);
				Do("back");
				Do("tap \"Casa Milano\"");
				Shows("Logged in as admin", Do("waitfor \"Logged in as admin\""));
			}
			finally { Lan("100102", true); }
		}

		[Fact]
		public void UnreachableOrReplacedControllerSaysSo()
		{
			App.Start();
			LogIn();
			// Off the LAN and offline in the cloud: neither way reaches it.
			Lan("100105", false);
			try { Toast(Resource.String.deviceNotOnline, Do("tap \"Allarme Casa\"")); }
			finally { Lan("100105", true); }
			// A controller kept on the phone only (added by its address, not in the account) whose unit was then replaced.
			App.Start();
			LogIn("anna.bianchi@example.com", "anna1234", "Casa Anna");
			ByAddress("button_domotica", Address("Villa Mare"));
			Do("waitfor LoginActivity");
			Do("check saveswitch on");
			Do("type namedevice \"Villa LAN\"");
			Login("admin", "ts01pass");
			Do("back");
			Do("tab 0");
			Do("waitfor \"Villa LAN\"");
			// The controller now reports a MAC other than the saved one. The finally binds it back
			// to 00:0E:C4:10:01:01 so other tests still find it.
			Assert.Equal("OK\n", App.Control("/bind?code=100101&password=villa123&mac=00:0E:C4:10:09:99"));
			try { Toast(Resource.String.wrongdeviceaddresses, Do("tap \"Villa LAN\"")); }
			finally { App.Control("/bind?code=100101&password=villa123&mac=00:0E:C4:10:01:01"); }
			// Off Wi-Fi, the old server has no remote address for a plant kept on the phone only.
			App.Start("ANDROID_WIFI=off");
			Do("tab 4");
			Do("check setConnection off");
			// The address book is written straight to the phone before logging in, with
			// setConnection already off.
			AddressBookManager.SaveAddressBook(new List<deviceInfo> { new deviceInfo { MACAddress = "00:0E:C4:10:01:01", LocalIpAddress = Address("Villa Mare"), friendlyDesc = "Villa LAN", username = "admin", password = "ts01pass" } });
			LogIn("anna.bianchi@example.com", "anna1234", "Villa LAN");
			Toast(Resource.String.deviceNotOnline, Do("tap \"Villa LAN\""));
		}

		[Fact]
		public void OneWebClientAnswersEachRequestWithItsBody()
		{
			App.Start();
			var probe = "http://" + Address("Villa Mare") + "/revealcode.php";
			var wi = new WebInterface();
			// The same WebInterface answers twice, and the second answer must still carry the
			// body.
			Assert.NotNull(wi.MakeGetRequest(probe, 4).Result);
			Assert.Contains("00:0E:C4:10:01:01", wi.MakeGetRequest(probe, 4).Result?.Content.ReadAsStringAsync().Result);
			var wc = new WebClientWithResponse();
			Assert.Contains("00:0E:C4:10:01:01", wc.DownloadString(probe));
		}

		[Fact]
		public void LoginFormSavesTheCredentialsAndAWrongPasswordClearsThem()
		{
			App.Start();
			LogIn();
			Do("tap \"Villa Mare\"");
			Shows("alertTitle \"" + S(Resource.String.startconnectionalarmtext) + "\"", Do("waitfor LoginActivity"));
			var screen = Login("admin", "ts01", S(Resource.String.error_wrongpassword));
			Shows("LoginActivity", screen);
			// (?:(?!</deviceInfo>).)* keeps the match inside one block, so it starts at the
			// <deviceInfo> holding 100101 rather than at the first one in the file. Singleline
			// lets . cross lines.
			var villa = Regex.Match(App.Data("addressbook.xml"), "<deviceInfo>(?:(?!</deviceInfo>).)*<Impianto>100101</Impianto>.*?</deviceInfo>", RegexOptions.Singleline).Value;
			Assert.Contains("<username>admin</username>", villa);
			// The wrong password has removed the saved one, while the username stays.
			Assert.DoesNotContain("<password>", villa);
			Do("type password ts01pass");
			// The controller drops off the LAN as the form is sent: it cannot be reached, and the password stays saved.
			Lan("100101", false);
			try { Toast(Resource.String.deviceNotOnline, Do("tap loginButton")); }
			finally { Lan("100101", true); }
			Assert.Contains("<password>ts01pass</password>", App.Data("addressbook.xml"));
			// Back on the LAN, the same form sent again logs in.
			Do("tap loginButton");
			screen = Do("waitfor \"Logged in as admin\"");
			Shows($"\"http://{Address("Villa Mare")}/_TS01/main.php\" title \"Villa Mare - TS01\"", screen);
			Assert.Contains("<password>ts01pass</password>", App.Data("addressbook.xml"));
		}

		[Fact]
		public void StarredPlantOpensByItselfAtTheNextStart()
		{
			App.Start();
			LogIn();
			Do("tap \"Casa Milano\"");
			Login("admin", "wbs12345");
			Do("back");
			var screen = Do("tap btnFavourite " + Star(ListWithStar("Casa Milano"), "Casa Milano"));
			Shows(S(Resource.String.favourite_add), screen);
			Assert.Contains("new_favorite_added", Row(screen, "Casa Milano"));
			// The starred plant's page opens without any tap.
			App.Restart();
			Shows("Logged in as admin", Do("waitfor \"Logged in as admin\""));
			Do("back");
			Shows(S(Resource.String.favourite_del), Do("tap btnFavourite " + Star(ListWithStar("Casa Milano"), "Casa Milano")));
			App.Restart();
			// This leaves time for a favourite to open if one were still set; the tab screen must
			// still be there afterwards.
			Thread.Sleep(3000);
			Shows("== TabbedActivity ==", Do("screen"));
		}

		[Fact]
		public void WebViewDrawerShowsTheMapAndExitsAndAFailedLoadShowsTheErrorPopup()
		{
			App.Start();
			Do("tab 4");
			Do("tap groupRow");
			Do("check discard_webview on");
			Do("back");
			LogIn();
			Do("tap \"Casa Milano\"");
			Login("admin", "wbs12345");
			Shows("txtLoggedIn \"mario.rossi@example.com\"", Do("tap topLeftButton"));
			Shows("circle 45.4642,9.19 r 200 m", Do("menu mi_map"));
			Shows("Logged in as admin", Do("back"));
			Do("tap topLeftButton");
			Shows("== TabbedActivity ==", Do("menu mi_exit"));
			// The page is reloaded each time it is shown: back from the map, the phone has left the plant's LAN.
			Do("tap \"Casa Milano\"");
			Do("waitfor \"Logged in as admin\"");
			Do("tap topLeftButton");
			Do("menu mi_map");
			// The map is on top when the controller leaves the LAN, so the reload on back fails.
			Lan("100102", false);
			try
			{
				Do("back");
				var screen = Do("waitfor popupBack");
				Shows("popupLabel \"" + S(Resource.String.pageLoadError) + "\"", screen);
				Shows("image report_problem", screen);
				Shows("== TabbedActivity ==", Do("tap popupBack"));
			}
			finally { Lan("100102", true); }
		}

		[Fact]
		public void ReloadOnRotateOpensTheReloadingWebViewWithTheRelayOrTheLanSession()
		{
			App.Start();
			Do("tab 4");
			Do("check setRotation on");
			LogIn();
			// Off the LAN the login goes through the relay and, with reload on rotate turned on,
			// into ReloadingWebViewActivity.
			Lan("100101", false);
			try
			{
				Do("tap \"Villa Mare\"");
				var page = Login("admin", "ts01pass");
				Shows("== ReloadingWebViewActivity ==", page);
				Shows($"\"https://{App.Servers.CloudHost}/access/_TS01/main.php\" title \"Villa Mare - TS01\"", page);
			}
			finally { Lan("100101", true); }
			// On the LAN the page gets the plant's own session.
			Do("back");
			Shows("Logged in as admin", Until("Logged in as admin", Do("tap \"Villa Mare\"")));
		}

		[Fact]
		public void TrashRemovesAnUnconfiguredIotPlantFromThePhone()
		{
			App.Start();
			Until("Save and open", ByAddress("button_locale", "127.0.0.4"));
			Do("dialog \"Save and open\"");
			Do("waitfor ReloadingWebViewActivity");
			Do("back");
			Do("tab 0");
			Do("waitfor \"AVE IoT Plant - ROUTER\"");
			Shows("dialog: " + S(Resource.String.remove_and_restore_plant_confirm_title), Do("tap TrashContainer"));
			// Restore keeps the plant both on screen and in iotbook.xml.
			Shows("AVE IoT Plant - ROUTER", Do("dialog " + S(Resource.String.button_restore)));
			Assert.Contains("AC:67:B2:00:00:21", App.Data("iotbook.xml"));
			Do("tap TrashContainer");
			var screen = Do("dialog " + S(Resource.String.button_remove));
			Hides("AVE IoT Plant", screen);
			Assert.DoesNotContain("AC:67:B2:00:00:21", App.Data("iotbook.xml"));
		}

		[Fact]
		public void ControllerByAddressKeepsTheAddressAndOpensTheLoginForm()
		{
			App.Start();
			var milano = Address("Casa Milano");
			Do("tab 2");
			// The first time, the field holds 192.168.1.10. After a use it holds that address, as
			// checked below.
			Shows("EditText \"192.168.1.10\"", Do("tap button_domotica"));
			Do($"type EditText \"{milano}\"");
			Do("dialog Confirm");
			// An entry by address starts with saving off, unlike a plant tapped in the list.
			Shows("Switch#saveswitch [ ]", Do("waitfor LoginActivity"));
			Do("check saveswitch on");
			Do("type namedevice \"Milano LAN\"");
			Login("admin", "wbs12345");
			Assert.Contains("<friendlyDesc>Milano LAN</friendlyDesc>", App.Data("addressbook.xml"));
			Do("back");
			Shows("EditText \"" + milano + "\"", Do("tap button_domotica"));
			// Known by its MAC, with a saved password: no form this time.
			var page = Until("Logged in as admin", Do("dialog Confirm"));
			Hides("LoginActivity", page);
		}

		[Fact]
		public void ControllerByAddressRefusesABadAddressAndTheWrongKindOfDevice()
		{
			App.Start();
			Toast(Resource.String.wrongdeviceaddress, ByAddress("button_domotica", "casa milano"));
			Toast(Resource.String.error_wrongdevicetype, ByAddress("button_antifurto", Address("Casa Milano")));
			Toast(Resource.String.error_wrongdevicetype, ByAddress("button_domotica", Address("Allarme Casa")));
			// Nothing answers there.
			Toast(Resource.String.error_wrongdevicetype, ByAddress("button_domotica", "127.0.0.1:1"));
			Shows("im_plant image impianto_tipo_2", Until("LoginActivity", ByAddress("button_antifurto", Address("Allarme Casa"))));
		}

		[Fact]
		public void NewCloudPlantChecksTheFormAndShowsTheCode()
		{
			App.Start();
			LogIn();
			try
			{
				Do("tap nuovoimpianto");
				Do("row tabellarigheController 0");
				Shows("impianti_view_immagine image impianto_tipo_1", Do("row tabellarigheController 1"));
				// Each of these gets the same password error before the confirmation or the name
				// is looked at.
				foreach (var bad in new[] { "lago5", "lago&24", "lago|24", "|lago24" })
				{
					Do("type edittext_impianto_nuovo_password " + bad);
					Shows(S(Resource.String.loading_create_plant_error_password), Do("tap button_impianto_nuovo"));
				}
				Do("type edittext_impianto_nuovo_password lago2024");
				Do("type edittext_impianto_nuovo_conferma_password lago2025");
				Shows(S(Resource.String.loading_create_plant_error_password_confirm), Do("tap button_impianto_nuovo"));
				Do("type edittext_impianto_nuovo_conferma_password lago2024");
				// The name is checked only once both passwords pass, so its error first shows
				// here.
				Shows(S(Resource.String.loading_create_plant_error_nome_impianto), Do("tap button_impianto_nuovo"));
				Do("type edittext_impianto_nuovo_nome \"Casa Lago\"");
				var screen = CloudSlow(() => Do("tap button_impianto_nuovo"));
				// The tap's own screen is taken while creation is still under way, hence the
				// loading message.
				Shows("loadingMessage \"" + S(Resource.String.wait_creation_plant) + "\"", screen);
				screen = Until(S(Resource.String.result_plan_tipo_result_1), screen);
				string code;
				// Single fails on no matching plant or on more than one, so the form must create
				// exactly one.
				lock (Servers.State) code = Servers.State.Plants.Single(p => p.Name == "Casa Lago" && p.Type == 1 && p.Password == "lago2024").Code;
				Shows("textview_impianto_result_codice \"Plant code\\n" + code + "\"", screen);
				Shows(S(Resource.String.result_plan_tipo_result_1), screen);
				Do("tap result_plan_btn_save");
				// An alarm plant.
				Do("tap nuovoimpianto");
				Do("row tabellarigheController 1");
				Do("type edittext_impianto_nuovo_nome \"Allarme Lago\"");
				// % is accepted and must reach the cloud unchanged, as the Password lookup below
				// checks.
				Do("type edittext_impianto_nuovo_password lago%2024");
				Do("type edittext_impianto_nuovo_conferma_password lago%2024");
				screen = Until(S(Resource.String.result_plan_tipo_result_2), Do("tap button_impianto_nuovo"));
				lock (Servers.State) code = Servers.State.Plants.Single(p => p.Name == "Allarme Lago" && p.Type == 2 && p.Password == "lago%2024").Code;
				Shows("Plant code\\n" + code, screen);
				Shows(S(Resource.String.result_plan_tipo_result_2), screen);
			}
			finally { lock (Servers.State) Servers.State.Plants.RemoveAll(p => p.Name.EndsWith(" Lago")); }
		}
	}
}
